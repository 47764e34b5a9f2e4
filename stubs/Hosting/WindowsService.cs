// Stand-in for the Windows service control manager (System.ServiceProcess.ServiceController) and
// the ASP.NET Core Windows-service host, which these machines lack. No Windows service is
// installed here, so the program runs as a process.
using System;
using System.ComponentModel;
using Microsoft.AspNetCore.Hosting;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        private readonly string _serviceName;

        public ServiceController(string name)
        {
            _serviceName = name;
        }

        /// <summary>
        /// Throws as the service manager does for a service that is not installed (error 1060).
        /// </summary>
        public ServiceControllerStatus Status =>
            throw new InvalidOperationException($"Service {_serviceName} was not found on computer '.'.", new Win32Exception(1060));
    }
}

namespace Microsoft.AspNetCore.Hosting.WindowsServices
{
    public static class WebHostWindowsServiceExtensions
    {
        /// <summary>
        /// Runs the host until it stops.
        /// </summary>
        public static void RunAsService(this IWebHost host)
        {
            host.Run();
        }
    }
}
