/*
 * Finds a Windows service by display name and drives it: it runs an installer executable, stops
 * the service with a bounded wait, and starts it. The properties must be set first, because the
 * methods read them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.Shared.Controls
{
    public class ServiceDirector
    {
        public string ServiceDisplayName { get; set; }
        public string PathToInstaller { get; set; }
        public string[] Arguments { get; set; }

        public void InstallNewService()
        {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().FullLocalPath());
            // A relative PathToInstaller is resolved against the executing assembly's directory,
            // not the current directory. A rooted value is used as given.
            var fullPathToInstaller = Path.GetFullPath(Path.Combine(dir, PathToInstaller));

            if (File.Exists(fullPathToInstaller))
            {
                var path = new ProcessStartInfo(fullPathToInstaller) { Arguments = String.Join(" ", Arguments.Select(e =>
                {
                    // An argument containing a space is quoted so the installer sees it as one
                    // argument. For example, C:\Program Files becomes "C:\Program Files".
                    if (e.Contains(' '))
                       return "\"" + e + "\"";
                    return e;
                })) };
                (Process.Start(path) ?? throw new Exception("Process.Start is null")).WaitForExit();
            }
            else
            {
                throw new FileNotFoundException("The " + ServiceDisplayName + " server executable was not found at: " + fullPathToInstaller);
            }
        }

        public void StartNewService()
        {
            var serviceController = GetService();

            if (serviceController == null) return;

            // Only a fully stopped service is started, and the call returns without waiting for it
            // to reach Running.
            if (serviceController.Status == ServiceControllerStatus.Stopped)
            {
                serviceController.Start();
            }
        }

        public bool StopOldService()
        {
            var serviceController = GetService();

            if (serviceController != null)
            {
                if (serviceController.Status == ServiceControllerStatus.Running)
                {
                    serviceController.Stop();
                }

                // The state is polled every 100 ms, and any state other than Stopped is waited on.
                // After more than 10 seconds the method returns false. When no service matches, it
                // returns true.
                var stopwatch = Stopwatch.StartNew();
                serviceController.Refresh();
                while (serviceController.Status != ServiceControllerStatus.Stopped)
                {
                    serviceController.Refresh();
                    Thread.Sleep(100);

                    if (stopwatch.Elapsed.TotalSeconds > 10d && serviceController.Status != ServiceControllerStatus.Stopped)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public ServiceController GetService()
        {
            // The match is exact and case-sensitive. It returns null when no service has this
            // display name.
            return ServiceController.GetServices().FirstOrDefault(x => x.DisplayName == ServiceDisplayName);
        }
    }
}
