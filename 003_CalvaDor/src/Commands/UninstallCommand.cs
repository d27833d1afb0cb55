/*
 * Removes the Windows service by name. The serviceName option is captured as options are parsed,
 * and Execute passes the resolved name to the injected installer's Uninstall.
 */
using System;
using Octopus.Shared.Startup;

namespace CalvaDor.Commands
{
    public class UninstallCommand : ICommand
    {
        private readonly string defaultName;
        private readonly IServiceInstaller installer;
        private string serviceName;

        public UninstallCommand(string defaultName, IServiceInstaller installer)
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
            // A missing or blank name falls back to the default, and any other name has its
            // surrounding spaces trimmed.
            serviceName = string.IsNullOrWhiteSpace(serviceName) ? defaultName : serviceName.Trim();
            installer.Uninstall(serviceName);
        }
    }
}
