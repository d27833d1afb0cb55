/*
 * Installs the program as a Windows service. The option set captures an optional serviceName as
 * options are parsed. Execute resolves the final name, builds service options for this assembly
 * that run as LocalSystem, and hands them to the injected installer.
 */
using System;
using System.Reflection;
using Octopus.Shared.Startup;

namespace CalvaDor.Commands
{
    public class InstallCommand : ICommand
    {
        private readonly string defaultName;
        private readonly IServiceInstaller installer;
        private string serviceName;

        public InstallCommand(string defaultName, IServiceInstaller installer)
        {
            this.defaultName = defaultName;
            this.installer = installer;
        }

        public OptionSet Options
        {
            get { return new OptionSet { { "serviceName=", "The Windows Service name", v => serviceName = v } }; }
        }

        public void Execute()
        {
            // A null, empty or whitespace-only name falls back to the default, and any other name
            // is trimmed, so " svc " installs as "svc".
            serviceName = string.IsNullOrWhiteSpace(serviceName) ? defaultName : serviceName.Trim();
            var options = new ServiceOptions(serviceName, typeof(InstallCommand).Assembly)
            {
                DefaultAccount = System.ServiceProcess.ServiceAccount.LocalSystem,
                Description = "The Octopus Deploy database and deployment coordination service."
            };
            installer.Install(options);
        }
    }
}
