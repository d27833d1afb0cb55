/*
 * A command-line command that switches the server to a new master key after validating that key
 * against the database. It rejects a blank key, a missing or invalid connection string, and a key
 * that does not match the database, each with a ControlledFailureException. Only after these
 * checks does it call SetMasterKey. The database itself is not modified; only the server's
 * configured key changes.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.MasterKey;
using Octopus.Core.RelationalStorage;
using Octopus.Shared;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Serilog;

namespace CalvaDor.Commands.MasterKeyCommands
{
    public class SetMasterKeyCommand : AbstractStandardCommand
    {
        readonly Lazy<IMasterKeyService> masterKeyService;
        readonly Lazy<ISqlConnectionStringProvider> sqlConnectionStringProvider;
        /// <summary>
        /// Set by the masterKey= option; it stays null if the option is absent, which Start
        /// rejects.
        /// </summary>
        string newMasterKeyString;

        public SetMasterKeyCommand(IApplicationInstanceSelector selector, Lazy<IMasterKeyService> masterKeyService,  Lazy<ISqlConnectionStringProvider> sqlConnectionStringProvider, ILogger logger, ILogFileOnlyLogger logFileOnlyLogger)
            : base(selector, logger, logFileOnlyLogger)
        {
            this.masterKeyService = masterKeyService;
            this.sqlConnectionStringProvider = sqlConnectionStringProvider;
            Options.Add("masterKey=", "The new master key to set", v => newMasterKeyString = v);
        }

        /// <summary>
        /// The lazy wrappers defer building these services until Start touches them, so they are
        /// not created when the command is only constructed.
        /// </summary>
        IMasterKeyService MasterKeyService => masterKeyService.Value;
        ISqlConnectionStringProvider SqlConnectionStringProvider => sqlConnectionStringProvider.Value;

        protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            await base.Start(commandRuntime, cancellationToken);

            if (string.IsNullOrWhiteSpace(newMasterKeyString))
            {
                throw new ControlledFailureException("The provided Master Key is not valid. You can get the Master Key by running the `show-master-key` command.");
            }

            // Checks run cheapest first: a connection string must be present, then well formed,
            // and only then is an actual connection tested.
            var hasConnection = !string.IsNullOrWhiteSpace(SqlConnectionStringProvider.GetConnectionString());
            if (!hasConnection)
            {
                throw new ControlledFailureException("The database connection string has not been configured yet. Use the 'CalvaDor.exe database --connectionString=\"YOUR-CONNECTION-STRING\"' command to configure your database connection string.");
            }

            if (!SqlServerManager.IsValidConnectionString(SqlConnectionStringProvider.GetConnectionString(), out var message))
            {
                throw new ControlledFailureException("The connection string is not valid: " + message + ". Use the 'CalvaDor.exe database --connectionString=\"YOUR-CONNECTION-STRING\"' command to configure your database connection string.");
            }

            var sqlDbManager = new SqlServerManager(SqlConnectionStringProvider, Logger);
            Logger.Information("========== SQL Database Connection Details ========");
            Logger.Information("{ConnectionStringDescription}", sqlDbManager.GetConnectionStringDescription());
            Logger.Information("===================================================");
            // Connection details are logged before TestConnection, so they appear in the log even
            // if connecting fails.
            sqlDbManager.TestConnection();

            // A key that is not valid base64 throws FormatException here rather than a
            // ControlledFailureException.
            var newMasterKey = Convert.FromBase64String(newMasterKeyString);

            // Going by the failure message, a match means the stored X.509 certificate decrypts
            // with this key; nothing is saved unless it does.
            if (!MasterKeyService.MasterKeyMatchesDatabase(sqlDbManager, newMasterKey))
            {
                throw new ControlledFailureException(
                    "We were unable to decrypt the CalvaDor X.509 certificate using the provided Master Key. This indicates the database is not encrypted with the provided Master Key. Make sure to have successfully run the 'rotate-master-key' command to generate the new Master Key first.");
            }

            // If we got this far, we're good to go!
            masterKeyService.Value.SetMasterKey(newMasterKey);
            Logger.Information("Server updated with new master key. Database has not been changed");
        }
    }
}
