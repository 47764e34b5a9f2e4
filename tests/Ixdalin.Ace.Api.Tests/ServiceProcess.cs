using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixdalin.Ace.Api.Tests
{
    /// <summary>
    /// The built service, started as the README starts it: from src/, with the stand-in folder and
    /// the port given as command-line settings.
    /// </summary>
    public sealed class ServiceProcess : IDisposable
    {
        /// <summary>
        /// Static fields initialize in textual order, so SourceDirectory is set before ProgramPath
        /// uses it.
        /// </summary>
        private static readonly string SourceDirectory = FindSourceDirectory();
        /// <summary>
        /// The service dll is taken from the same build configuration as the test assembly (for
        /// example Debug), under the net10.0 target folder.
        /// </summary>
        private static readonly string ProgramPath = Path.Combine(SourceDirectory, "bin",
            typeof(ServiceProcess).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration, "net10.0", "Ixdalin.Ace.Api.dll");

        /// <summary>
        /// registry.json beside the service dll. StartTests deletes it so the service starts with
        /// no stored offset.
        /// </summary>
        public static readonly string RegistryFile = Path.Combine(Path.GetDirectoryName(ProgramPath), "registry.json");

        private readonly Process _process;
        private readonly List<string> _output = new List<string>();

        public ServiceProcess(string environment, string masterFolder, params string[] settings)
        {
            // Each instance gets its own port for the default Http endpoint.
            Port = FreePort();
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = SourceDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add(ProgramPath);
            // Settings use the --Section:Key=value form. The extra settings are added after these,
            // so one naming the same key overrides the value here.
            start.ArgumentList.Add($"--AceOptions:MasterAddress={masterFolder}");
            start.ArgumentList.Add($"--DatabaseOptions:ConnectionString=Data Source={Path.Combine(masterFolder, "ace-db.json")}");
            start.ArgumentList.Add($"--HttpServer:Endpoints:Http:Port={Port}");
            foreach (var setting in settings) start.ArgumentList.Add(setting);
            // ASP.NET Core reads the environment name from this variable, for example to choose
            // environment-specific appsettings.
            start.Environment["ASPNETCORE_ENVIRONMENT"] = environment;

            _process = Process.Start(start);
            // Handlers are attached before BeginOutputReadLine and BeginErrorReadLine, and reading
            // starts only at those calls, so no line is missed.
            _process.OutputDataReceived += (_, e) => Collect(e.Data);
            _process.ErrorDataReceived += (_, e) => Collect(e.Data);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public int Port { get; }

        public string Output
        {
            get
            {
                // Joined under the lock so a line added by Collect cannot change the list
                // mid-join.
                lock (_output) return string.Join(Environment.NewLine, _output);
            }
        }

        /// <summary>
        /// A fresh copy of the shipped stand-in folder (stubs/ace), which a test may change.
        /// </summary>
        public static string CopyStandIns()
        {
            // A new temp folder on each call, so changes made by one test do not reach another.
            var folder = Directory.CreateTempSubdirectory("ace-").FullName;
            foreach (var file in Directory.GetFiles(Path.Combine(SourceDirectory, "..", "stubs", "ace")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }

            return folder;
        }

        public bool WaitForOutput(string text, TimeSpan timeout)
        {
            // The deadline is fixed once, so repeated wake-ups do not extend the total wait.
            var deadline = DateTime.UtcNow + timeout;
            lock (_output)
            {
                // All lines collected so far are checked, so text printed before this call still
                // counts.
                while (!_output.Any(line => line.Contains(text)))
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return false;
                    // Monitor.Wait releases the lock so Collect can add lines. It returns on
                    // PulseAll or when the remaining time runs out, and the loop checks the lines
                    // again.
                    Monitor.Wait(_output, left);
                }

                return true;
            }
        }

        public bool WaitForExit(TimeSpan timeout)
        {
            // The timeout is truncated to whole milliseconds as an int.
            return _process.WaitForExit((int)timeout.TotalMilliseconds);
        }

        /// <summary>
        /// Stops the service as Ctrl+C does and returns its exit code.
        /// </summary>
        public int Stop()
        {
            if (!_process.HasExited)
            {
                // `kill -INT` sends SIGINT, as Ctrl+C does, through the system's kill command. If
                // the service is still running after 30 seconds, it is killed outright.
                Process.Start("kill", $"-INT {_process.Id}").WaitForExit();
                if (!_process.WaitForExit(30000)) _process.Kill();
            }

            // This parameterless wait also waits for the redirected streams to drain, so Output is
            // complete and ExitCode can be read.
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, not just the dotnet host.
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
        }

        private void Collect(string line)
        {
            // A null line marks the end of a stream and is not stored.
            if (line == null) return;
            lock (_output)
            {
                _output.Add(line);
                Monitor.PulseAll(_output);
            }
        }

        public static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port. The listener is stopped so the
            // port is released for the caller to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindSourceDirectory()
        {
            // Walks up from the test output folder until a parent holds
            // src/Ixdalin.Ace.Api.csproj.
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "src", "Ixdalin.Ace.Api.csproj"))) directory = directory.Parent;
            return Path.Combine(directory.FullName, "src");
        }
    }
}
