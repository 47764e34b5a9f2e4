/*
 * Starts the web API either as a Windows service or as a plain process. Main picks the mode from
 * the state of the AMSAceApi service. The mode sets the content root, whether a console title is
 * set, and whether the host runs through RunAsService or Run. The same web host is built in both
 * modes, with Kestrel, Autofac, layered configuration, Serilog and Startup.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Autofac.Extensions.DependencyInjection;
using Ixdalin.Ace.Api.Extensions;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.WindowsServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Ixdalin.Ace.Api
{
  [ExcludeFromCodeCoverage]
  public static class Program
  {
    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    /// <summary>
    /// Main entry point of the application.
    /// </summary>
    /// <param name="args">Startup arguments.</param>
    public static void Main(string[] args)
    {
      if (args.Contains("--console"))
      {
        ConfigureConsole();
      }
      var contentRoot = Directory.GetCurrentDirectory();
      var isService = false;
      try
      {
        var serviceController = new ServiceController("AMSAceApi");
        // Only StartPending or Running select service mode; an installed service in any other
        // state leaves isService false.
        if (serviceController.Status == ServiceControllerStatus.StartPending
            || serviceController.Status == ServiceControllerStatus.Running)
        {
          Console.WriteLine("Running as service. Status: " + serviceController.Status);
          isService = true;
        }
      }
      catch (Exception ex) when (ex.InnerException is Win32Exception win32Exception && win32Exception.NativeErrorCode == 1060)
      {
        // Only an exception whose inner Win32 error code is 1060 is caught here; any other failure
        // while querying the service ends Main.
        Console.WriteLine("Running as process.");
      }

      if (isService)
      {
        var pathToExe = Process.GetCurrentProcess().MainModule.FileName;
        // Service mode roots content at the executable's folder, so appsettings files are read
        // from there rather than from the working directory.
        contentRoot = Path.GetDirectoryName(pathToExe);
      }
      else
      {
        try
        {
          // Reading WindowHeight throws when no console is attached, which skips setting the
          // title.
          var windowHeight = Console.WindowHeight;
          Console.Title = ThisAssembly.AssemblyTitle;
        }
        catch
        {
          Console.WriteLine("Console title cannot be set");
        }
      }
      var host = WebHost.CreateDefaultBuilder(args)
                        .UseKestrel(options => options.ConfigureEndpoints())
                        .ConfigureServices(services => services.AddAutofac())
                        .ConfigureAppConfiguration((hostingContext, config) =>
                        {
                          // Later sources override earlier ones: appsettings.User.json beats the
                          // environment file and appsettings.json, and environment variables and
                          // command-line arguments beat all three.
                          config.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
                          config.AddJsonFile($"appsettings.{hostingContext.HostingEnvironment.EnvironmentName}.json", optional: true, reloadOnChange: true);
                          config.AddJsonFile("appsettings.User.json", optional: true, reloadOnChange: true);
                          config.AddEnvironmentVariables();
                          config.AddCommandLine(args);
                        })
                        .UseSerilog(Startup.ConfigureLogging)
                        .UseContentRoot(contentRoot)
                        .UseStartup<Startup>()
                        .Build();

      if (isService)
      {
        host.RunAsService();
      }
      else
      {
        host.Run();
      }
    }

    private static void ConfigureConsole()
    {
      AllocConsole();
    }
  }
}
