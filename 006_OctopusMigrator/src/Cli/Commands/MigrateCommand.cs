/*
 * Registers a migrate command whose options still parse (a backup file, a master key, dry run and
 * log filtering), but whose Start always throws. Any run therefore ends with an error saying this
 * kind of migration is no longer supported.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;

namespace Octopus.Migrator.Cli.Commands
{
    public class MigrateCommand : AbstractStandardCommand
    {
        string file;
        string masterKey;
        bool isDryRun;
        bool isNoLogs;
        bool isOnlyLogs;

        public MigrateCommand(
            IApplicationInstanceSelector instanceSelector,
            Serilog.ILogger logger,
            ILogFileOnlyLogger logFileOnlyLogger) : base(instanceSelector, logger, logFileOnlyLogger)
        {
            // Registering the options keeps these arguments accepted by the parser, so a run
            // reaches Start and gets the explanatory error rather than a parsing failure.
            Options.Add("file=", "Octopus 2.6 (.octobak) file", v => { file = Path.GetFullPath(v); });
            Options.Add("master-key=", "Master Key used to decrypt the file", v => { masterKey = v; });
            Options.Add("dry-run", "Do not commit changes, just print what would have happened", v => { isDryRun = true; });
            Options.Add("maxage=", "Ignore historical data older than x days", v => { });
            Options.Add("nologs", "Do not import the raw server log entries.", v => { isNoLogs = true; });
            Options.Add("onlylogs", "Only import the raw server log entries.", v => { isOnlyLogs = true; });
        }
        
        protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            // As with any async method, the exception below is delivered through the returned Task
            // rather than thrown at the call.
            await Task.CompletedTask;
            // A plain Exception is thrown here, unlike the ControlledFailureException the other
            // commands use for rejected input.
            throw new Exception("Migrations from Octopus 2.6 are no longer supported please read: https://vendor.example/docs/administration/upgrading/upgrading-from-2.6");
        }
    }
}
