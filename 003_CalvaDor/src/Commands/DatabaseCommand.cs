/*
 * Configures and maintains the SQL Server database behind an instance from command-line switches.
 * It can store a master key and a connection string, drop, create, grant access, fast-initialize,
 * initialize the store and upgrade the schema. The constructor only records switches into fields.
 * Start then runs the steps in a fixed order, so a combined run such as --delete --create
 * --upgrade drops, recreates and upgrades in one pass. Every database step goes through one
 * SqlServerManager built from the chosen connection string, and SQL errors are turned into
 * controlled failures with readable details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Octopus.Core;
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Initialization;
using Octopus.Core.RelationalStorage;
using Octopus.Diagnostics;
using Octopus.Shared;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Octopus.Upgraders;
using Serilog;

namespace CalvaDor.Commands;

public class DatabaseCommand : AbstractStandardCommand
{
    /// <summary>
    /// Each --grant occurrence adds a name here, so the switch can be repeated. Every name gets a
    /// login, a database user and db_owner membership.
    /// </summary>
    readonly List<string> users = new();
    readonly Lazy<IWritableMasterKeyConfiguration> masterKeyConfiguration;
    readonly Lazy<IWritableSqlDatabaseConnectionStringConfiguration> databaseConfiguration;
    readonly Lazy<IStoreInitializer> storeInitializer;
    readonly Lazy<DatabaseUpgradeScriptDependencies> upgradeScriptDependencies;
    /// <summary>
    /// Null means the switch was absent. An empty value given on the command line is still
    /// non-null, so it reaches AssertConnectionString, which rejects it.
    /// </summary>
    string? connectionStringFromCommandLine;
    string? masterKeyFromCommandLine;
    bool create;
    bool upgrade;
    bool delete;
    bool fastInit;
    bool skipExistingInit;

    public DatabaseCommand(IApplicationInstanceSelector instanceSelector,
        Lazy<IWritableMasterKeyConfiguration> masterKeyConfiguration,
        Lazy<IWritableSqlDatabaseConnectionStringConfiguration> databaseConfiguration,
        Lazy<IStoreInitializer> storeInitializer,
        Lazy<DatabaseUpgradeScriptDependencies> upgradeScriptDependencies, ILogFileOnlyLogger logFileOnlyLogger, ILogger logger) : base(instanceSelector, logger, logFileOnlyLogger)
    {
        this.masterKeyConfiguration = masterKeyConfiguration;
        this.databaseConfiguration = databaseConfiguration;
        this.storeInitializer = storeInitializer;
        this.upgradeScriptDependencies = upgradeScriptDependencies;
        Options.Add("create",
            "Creates a new empty database, and upgrades the database to the expected schema",
            v => create = true);
        Options.Add("connectionString=",
            "[Optional] Sets the database connection string to use, and saves it in the config file. If omitted, the value from the config file will be used to perform operations on the database.",
            v => connectionStringFromCommandLine = v,
            getDefaultValue: true);
        Options.Add("masterKey=",
            "[Optional] Sets the Master Key to use when encrypting/decrypting data. If omitted, the value from the config file will be used. Use this option when pointing to an existing database that uses an existing Master Key.",
            v => masterKeyFromCommandLine = v,
            getDefaultValue: true);
        Options.Add("upgrade",
            "Upgrades the database to the expected schema",
            v => upgrade = true);
        // This sets a static flag on the precondition class rather than a field of this command,
        // so it stays set for the rest of the process.
        Options.Add("skipLicenseCheck",
            "Skips the license check when performing a schema upgrade",
            v => LicenseComplianceDatabaseUpgradePreCondition.SkipLicenseCheck = true);
        Options.AddSkipDatabaseCompatabilityCheck();
        Options.Add("skipExistingInit",
            "Skips initialization when connecting to an existing database.",
            _ => skipExistingInit = true);
        Options.Add("delete",
            "Deletes the database",
            v => delete = true);
        Options.Add("grant=",
            "Grants db_owner access to the database",
            v => users.Add(v));
        Options.Add("fastInit",
            "Experimental: When coupled with 'create', will initialize an empty database up to a relatively-recent state in an optimized fashion",
            v => fastInit = true,
            isExperimental: true);
    }

    protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
    {
        await base.Start(commandRuntime, cancellationToken);

        try
        {
            if (masterKeyFromCommandLine != null)
            {
                if (masterKeyConfiguration.Value.HasMasterKey)
                    Logger.Information("Replacing master key with new key provided on the command line");
                else
                    Logger.Information("Setting master key to key provided on the command line");
                // Convert.FromBase64String throws FormatException for text that is not base64.
                // That exception is neither a ControlledFailureException nor a SQL error, so the
                // outer catch rethrows it unchanged.
                masterKeyConfiguration.Value.SetMasterKey(Convert.FromBase64String(masterKeyFromCommandLine));
                VoteForRestart();
            }

            string? connectionStringToUse = null;
            // A command-line value is validated, saved and then read back from configuration, so
            // the string used from here on is the stored one. When neither source is set,
            // connectionStringToUse stays null and is handed to the provider as null.
            if (connectionStringFromCommandLine != null)
            {
                // If the user specifies something on the command line, always persist it
                AssertConnectionString(connectionStringFromCommandLine);
                Logger.Information("Setting database connection string to: {ConnectionString}",
                    connectionStringFromCommandLine.ToMaskedConnectionString());
                databaseConfiguration.Value.SetExternalDatabaseConnectionString(connectionStringFromCommandLine);
                VoteForRestart();
                connectionStringToUse = databaseConfiguration.Value.ExternalDatabaseConnectionString;
            }
            else if (!string.IsNullOrWhiteSpace(databaseConfiguration.Value.ExternalDatabaseConnectionString))
            {
                AssertConnectionString(databaseConfiguration.Value.ExternalDatabaseConnectionString);
                Logger.Information("Using database connection string from configuration file: {ConnectionString}",
                    databaseConfiguration.Value.ExternalDatabaseConnectionString.ToMaskedConnectionString());
                connectionStringToUse = databaseConfiguration.Value.ExternalDatabaseConnectionString;
            }

            // All later steps share this one manager, so they act on the server and database named
            // in connectionStringToUse.
            var sqlServerManager = new SqlServerManager(new SqlConnectionStringProvider(connectionStringToUse), Logger);
            LogDatabaseConnectionDetails(sqlServerManager);

            // Only drop and create need the server-level 'master' database. If the login lacks
            // rights there, the test falls back to the database named in the connection string. A
            // rejected certificate logs a hint and rethrows.
            if (delete || create)
            {
                Logger.Information($"Testing connection to the 'master' database...");
                try
                {
                    sqlServerManager.TestConnection(databaseName: "master");
                    Logger.Information($"Successfully connected to 'master' database!");
                }
                catch(SqlException ex) when (ex.Number == sqlServerManager.InsufficientPermissionsErrorNumber)
                {
                    Logger.Information("Insufficient Permissions to 'master' database failed. Falling back to testing connection to '{V}' database...", sqlServerManager.GetDatabaseNameFromConnectionString());
                    sqlServerManager.TestConnection(databaseName: null);
                    Logger.Information("Successfully connected to '{V}' database!", sqlServerManager.GetDatabaseNameFromConnectionString());
                }
                catch(SqlException ex) when (ex.Number == sqlServerManager.CertificateRejectedErrorNumber || ex.ErrorCode == sqlServerManager.CertificateRejectedErrorNumber)
                {
                    Logger.Information("This error could happen when the SQL Server certificate is not trusted. Try setting TrustServerCertificate=true on the connection string: https://github.com/dotnet/SqlClient/issues/1402");
                    throw;
                }
            }

            // Deleting runs before creating, so passing both switches drops an existing database
            // and builds a fresh one. A missing database is only logged.
            if (delete)
            {
                if (sqlServerManager.DatabaseExists())
                {
                    Logger.Information("Dropping database {DatabaseName} from SQL Server at {DatabaseServer}", sqlServerManager.GetDatabaseNameFromConnectionString(), sqlServerManager.GetServerNameOrAddress());
                    sqlServerManager.DeleteDatabase();
                }
                else
                {
                    Logger.Information("Database {DatabaseName} does not exist on SQL Server at {DatabaseServer}, no need to delete it.", sqlServerManager.GetDatabaseNameFromConnectionString(), sqlServerManager.GetServerNameOrAddress());
                }
            }

            var databaseCreated = false;
            // databaseCreated becomes true only when this run created the database, not when it
            // already existed. That flag later decides whether the store is initialized.
            if (create)
            {
                var databaseName = sqlServerManager.GetDatabaseNameFromConnectionString();
                var serverNameOrAddress = sqlServerManager.GetServerNameOrAddress();
                if (sqlServerManager.DatabaseExists())
                {
                    Logger.Information("Database {DatabaseName} already exists on SQL Server at {DatabaseServer}, no need to create it.", databaseName, serverNameOrAddress);
                }
                else
                {
                    Logger.Information("Creating database {DatabaseName} on the SQL Server at {DatabaseServer}", databaseName, serverNameOrAddress);
                    sqlServerManager.CreateDatabase();
                    databaseCreated = true;
                    Logger.Information("Database successfully created. Testing we can connect to it successfully...");
                    sqlServerManager.TestConnection(databaseName: null);
                    Logger.Information("Successfully connected to the newly created database.");
                }
            }

            // Each user is handled in three steps. A server login is created from the Windows
            // account of that name, then a database user mapped to that login; each of these is
            // skipped if it already exists. Finally the user is added to db_owner, which happens
            // on every run.
            if (users != null)
            {
                // Let's create sure the user accounts exist first
                foreach (var user in users)
                {
                    Logger.Information("Processing user account {Username}...", user);
                    if (sqlServerManager.LoginExists(user))
                    {
                        Logger.Verbose("A server principal {Username} already exists in that SQL Server, no need to create a new login.", user);
                    }
                    else
                    {
                        Logger.Information("Creating server principal {Username} as a new login from the Windows account with the same name...", user);
                        sqlServerManager.CreateLoginFromWindows(user);
                    }

                    if (sqlServerManager.UserExistsForLogin(user))
                    {
                        Logger.Verbose("A database principal is already mapped to the server principal {Username}, no need to create a new database user.", user);
                    }
                    else
                    {
                        Logger.Information("Creating database principal {Username} mapped from the server principal with the same name...", user);
                        sqlServerManager.CreateUserForLogin(user, user);
                    }

                    Logger.Information("Adding {Username} as a member of the {RoleName} role...", user, "db_owner");
                    sqlServerManager.AddUserForLoginToRole(user, "db_owner");
                }
            }

            // Declared outside the try so the finally can dispose whichever coordinator fast-init
            // or upgrade created. It stays null when neither ran.
            DatabaseUpgradeCoordinatorFactory.DisposableDatabaseUpgradeCoordinatorFacade? upgradeCoordinator = null;
            try
            {
                if (fastInit)
                {
                    Logger.Information("Preparing to fast-init the database {DatabaseName} on SQL Server at {DatabaseServer} to the expected schema running as {Username}...", sqlServerManager.GetDatabaseNameFromConnectionString(), sqlServerManager.GetServerNameOrAddress(), sqlServerManager.GetUsernameForSqlConnection());
                    sqlServerManager.TestConnection(databaseName: null);
                    // The coordinator built for fast-init is kept, so a later --upgrade in the
                    // same run reuses it instead of building a second one.
                    upgradeCoordinator = DatabaseUpgradeCoordinatorFactory.BuildDefault(connectionStringToUse, upgradeScriptDependencies.Value);
                    upgradeCoordinator.FastInit(cancellationToken);
                }
                
                // Initialization runs for a database created in this run. It also runs when a
                // connection string was passed on the command line, unless --skipExistingInit is
                // given. A string taken only from the config file never triggers it. It comes
                // after fast-init and before the upgrade.
                if (databaseCreated || (connectionStringFromCommandLine != null && !skipExistingInit))
                {
                    await storeInitializer.Value.Initialize(cancellationToken);
                }

                if (upgrade)
                {
                    if (upgradeCoordinator == null)
                    {
                        Logger.Information("Preparing to upgrade the database {DatabaseName} on SQL Server at {DatabaseServer} to the expected schema running as {Username}...", sqlServerManager.GetDatabaseNameFromConnectionString(), sqlServerManager.GetServerNameOrAddress(), sqlServerManager.GetUsernameForSqlConnection());
                        sqlServerManager.TestConnection(databaseName: null);
                        upgradeCoordinator = DatabaseUpgradeCoordinatorFactory.BuildDefault(connectionStringToUse, upgradeScriptDependencies.Value);
                    }
                    upgradeCoordinator.Upgrade(cancellationToken);
                }
            }
            finally
            {
                upgradeCoordinator?.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Controlled failures already carry a user-facing message, so they pass through
            // untouched.
            if (ex is ControlledFailureException) throw;

            // A SqlException is caught either directly or when wrapped one level deep as the inner
            // exception, and is rewrapped with its printed details. Anything else is rethrown as
            // it was.
            var sqlException = ex as SqlException ?? ex.InnerException as SqlException;
            if (sqlException != null)
            {
                throw new ControlledFailureException("We are having trouble working with your SQL Database. This will usually be something you can fix. If not please contact support@vendor.example for help. Here are the error details: " + sqlException.PrettyPrint());
            }

            throw;
        }
    }

    /// <summary>
    /// This field is static, so it is shared by every instance of this command in the process. The
    /// details block is written only when the connection string differs from the last one logged.
    /// </summary>
    static string? mostRecentlyLoggedConnectionString;

    void LogDatabaseConnectionDetails(SqlServerManager sqlServerManager)
    {
        if (mostRecentlyLoggedConnectionString == sqlServerManager.ConnectionString)
            return;

        Logger.Information("========== SQL Database Connection Details ========");
        Logger.Information("{ConnectionStringDescription:l}===================================================", sqlServerManager.GetConnectionStringDescription());

        mostRecentlyLoggedConnectionString = sqlServerManager.ConnectionString;
    }

    /// <summary>
    /// Checks for a blank string first, then asks SqlServerManager whether the string is valid and
    /// puts its reason in the failure message. Either case stops the command with a
    /// ControlledFailureException.
    /// </summary>
    internal static void AssertConnectionString(string? sqlConnectionString)
    {
        if (string.IsNullOrWhiteSpace(sqlConnectionString))
        {
            throw new ControlledFailureException("There is no database connection string configured for this CalvaDor instance. Use the 'CalvaDor.exe database --connectionString' command to configure your connection string.");
        }

        if (!SqlServerManager.IsValidConnectionString(sqlConnectionString, out var reason))
        {
            throw new ControlledFailureException("The provided connection string is not valid: " + reason + ". Use the 'CalvaDor.exe database --connectionString' command to configure your connection string.");
        }
    }
}
