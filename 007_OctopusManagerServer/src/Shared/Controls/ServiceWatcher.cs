using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.Shared.Controls
{
    /// <summary>
    /// Follows the Windows service of one server instance (polled every two seconds) and builds the
    /// server's "service" commands that start, stop, restart, repair or reconfigure it.
    /// </summary>
    public class ServiceWatcher : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// The name the server's service command gives the default instance's service; other
        /// instances' services carry the instance name after it.
        /// </summary>
        const string ServiceBaseName = "BraleLor";

        readonly string instanceName;
        readonly string executable;
        readonly string serviceName;
        readonly Timer timer;
        bool isInstalled;
        bool isRunning;
        bool canStart;
        bool canStop;

        public ServiceWatcher(ApplicationName applicationName, string instanceName, string executable)
        {
            this.instanceName = instanceName;
            this.executable = executable;
            serviceName = instanceName == ApplicationInstanceRecord.GetDefaultInstance(applicationName)
                ? ServiceBaseName
                : ServiceBaseName + ": " + instanceName;
            timer = new Timer(_ => Refresh(), null, 0, 2000);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsInstalled => isInstalled;
        public bool IsRunning => isRunning;
        public bool CanStart => canStart;
        public bool CanStop => canStop;
        public bool CanRestart => canStop;

        void Refresh()
        {
            try
            {
                using var service = ServiceController.GetServices().FirstOrDefault(s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
                var status = service?.Status;
                Set(ref isInstalled, service != null, nameof(IsInstalled));
                Set(ref isRunning, status == ServiceControllerStatus.Running, nameof(IsRunning));
                Set(ref canStart, status == ServiceControllerStatus.Stopped, nameof(CanStart));
                if (Set(ref canStop, status == ServiceControllerStatus.Running, nameof(CanStop)))
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanRestart)));
            }
            catch (InvalidOperationException)
            {
                // The service manager could not be read this time; the next poll tries again.
            }
        }

        bool Set(ref bool field, bool value, string propertyName)
        {
            if (field == value) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        public IEnumerable<CommandLineInvocation> GetStartCommands()
        {
            yield return CliBuilder.StartService(executable, instanceName).Build();
        }

        public IEnumerable<CommandLineInvocation> GetStopCommands()
        {
            yield return CliBuilder.StopService(executable, instanceName).Build();
        }

        public IEnumerable<CommandLineInvocation> GetRestartCommands()
        {
            yield return CliBuilder.RestartService(executable, instanceName).Build();
        }

        public IEnumerable<CommandLineInvocation> GetRepairCommands()
        {
            yield return CliBuilder.ForTool(executable, "service", instanceName).Flag("stop").Flag("uninstall").Flag("install").Flag("start").Build();
        }

        /// <summary>
        /// Stops the service, runs the given server commands (each written with a bare "--instance",
        /// which gets this instance's name), then installs the service again with its current
        /// settings and starts it.
        /// </summary>
        public IEnumerable<CommandLineInvocation> GetReconfigureCommands(params string[] commandsToRunAfterStopping)
        {
            yield return CliBuilder.StopService(executable, instanceName).Build();
            foreach (var command in commandsToRunAfterStopping)
            {
                var arguments = string.Join(" ", command.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(a => a == "--instance" ? "--instance \"" + instanceName + "\"" : a));
                yield return new CommandLineInvocation(executable, arguments);
            }
            yield return CliBuilder.ForTool(executable, "service", instanceName).Flag("reconfigure").Flag("start").Build();
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
