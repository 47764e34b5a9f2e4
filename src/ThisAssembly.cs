using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Provides programmatic access to commonly used MSBuild properties as constant fields.
/// </summary>
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.4.216.537")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// The $(AssemblyInformationalVersion) property in the current MSBuild project.
    /// </summary>
    internal const string AssemblyInformationalVersion = "4.0.39+5ec06bcdbc";
    /// <summary>
    /// The Version value from the nearest version.json.
    /// </summary>
    internal const string AssemblyVersion = "4.0.39.49246";
    /// <summary>
    /// The full name of the HEAD commit from Git, if available.
    /// </summary>
    internal const string GitCommitId = "5ec06bcdbc6bb3e0c9dce4925589a87d29f9bef3";
    /// <summary>
    /// The Git commit date.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(637723282640000000L, DateTimeKind.Utc);

    /// <summary>
    /// The $(Configuration) property in the current MSBuild project.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";
    /// <summary>
    /// The $(AssemblyFileVersion) property in the current MSBuild project.
    /// </summary>
    internal const string AssemblyFileVersion = "4.0.39.49246";
    /// <summary>
    /// The $(AssemblyName) property in the current MSBuild project.
    /// </summary>
    internal const string AssemblyName = "Ixdalin.Ace.Api";
    /// <summary>
    /// The $(AssemblyTitle) property in the current MSBuild project.
    /// </summary>
    internal const string AssemblyTitle = "Ixdalin.Ace.Api";
    /// <summary>
    /// Whether this build is building a pre-release version of the project.
    /// </summary>
    internal const bool IsPrerelease = false;
    /// <summary>
    /// Whether this build is building a public release version of the project.
    /// </summary>
    internal const bool IsPublicRelease = false;
    /// <summary>
    /// The $(RootNamespace) property in the current MSBuild project.
    /// </summary>
    internal const string RootNamespace = "Ixdalin.Ace.Api";
}
