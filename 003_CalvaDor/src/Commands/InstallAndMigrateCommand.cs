/*
 * Composes two commands into one: Execute runs the migrate command and then the install command,
 * so install is reached only if migration returns without throwing, and it offers no options of
 * its own.
 */
using Octopus.Shared.Startup;

namespace CalvaDor.Commands
{
    public class InstallAndMigrateCommand : ICommand
    {
        private readonly MigrateCommand migrate;
        private readonly InstallCommand install;

        public InstallAndMigrateCommand(MigrateCommand migrate, InstallCommand install)
        {
            this.migrate = migrate;
            this.install = install;
        }

        public OptionSet Options
        {
            get { return new OptionSet {}; }
        }

        public void Execute()
        {
            migrate.Execute();
            install.Execute();
        }
    }
}
