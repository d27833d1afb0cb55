/*
 * Re-encrypts all sensitive data from the current master key to a new one, which is either
 * generated or supplied as Base64 through --masterKey. IsRotate is true, so each base class action
 * calls Rotate. After the confirmation, connection and mutex steps, it returns early if the
 * supplied key is already in use or if a schema upgrade was applied. It fails if the current key
 * cannot decrypt the certificate. The key service receives both keys before InitializeStore and
 * the actions run, and only after the actions commit is the new key saved to config and written,
 * with the report, to the working directory.
 */
using Autofac;
using Octopus.Core.Features.MasterKey;
using Octopus.Core.Features.MasterKey.Reports;
using Octopus.Core.Initialization;
using Octopus.Core.RelationalStorage;
using Octopus.Core.StepPackages;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared;
using Octopus.Shared.Startup;
using Octopus.Upgraders;
using Serilog;

namespace CalvaDor.Commands.MasterKeyCommands;

public class RotateMasterKeyCommand : AbstractMasterKeyCommand
{
    public RotateMasterKeyCommand(
        Lazy<ILifetimeScope> rootLifetimeScope,
        Lazy<IMasterKeyService> masterKeyService,
        Lazy<IStepPackageInitializer> stepPackageInitializer,
        Lazy<ISqlConnectionStringProvider> sqlConnectionStringProvider,
        Lazy<DatabaseUpgradeScriptDependencies> upgradeScriptDependencies,
        IApplicationInstanceSelector instanceSelector,
        ILogger logger,
        ILogFileOnlyLogger logFileOnlyLogger) : base(rootLifetimeScope,
                                                     masterKeyService,
                                                     stepPackageInitializer,
                                                     sqlConnectionStringProvider,
                                                     instanceSelector,
                                                     upgradeScriptDependencies,
                                                     logger,
                                                     logFileOnlyLogger)
    {
        Options.Add("iReallyWantToRotateMyMasterKey",
                    "Confirm you really want to generate a new Master Key and re-encrypt all your sensitive data.",
                    _ => iReallyWantToRotateMyMasterKey = true);
        Options.Add("iHaveBackedUpMyDatabase",
                    "Confirm you have taken a backup of your database in its current state. If something goes wrong at least you can start again from that point in time.",
                    _ => iHaveBackedUpMyDatabase = true);
        Options.Add("upgradeDatabase",
                    "Confirm you are willing to let Octopus upgrade the schema of your database so it can safely load and save data in the expected format.",
                    _ => upgradeDatabase = true);
        Options.Add("logReportOutput",
                    "Print master key rotation output to stdout for diagnosis and reporting.",
                    _ => logReportOutput = true);
        Options.Add("skipLicenseCheck",
                    "Skips the license check when performing a schema upgrade",
            _ => LicenseComplianceDatabaseUpgradePreCondition.SkipLicenseCheck = true);
        // The trailing '=' makes masterKey take a value. The value is stored raw and decoded in
        // Start.
        Options.Add("masterKey=",
                    "The new master key that should be used",
                    v => newMasterKeyString = v);
    }

    protected override bool IsRotate => true;

    protected async override Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
    {
        await base.Start(commandRuntime, cancellationToken);

        if (!iReallyWantToRotateMyMasterKey)
        {
            throw new ControlledFailureException(
                "Please confirm you really want to GENERATE A NEW MASTER KEY and RE-ENCRYPT ALL YOUR SENSITIVE DATA. Execute this command again adding the --iReallyWantToRotateMyMasterKey argument.");
        }

        if (!iHaveBackedUpMyDatabase)
        {
            throw new ControlledFailureException(
                "Please confirm you have taken a backup of your database in its current state. If something goes wrong you can restore that backup and try again. Execute this command again adding the --iHaveBackedUpMyDatabase argument.");
        }

        if (string.IsNullOrWhiteSpace(RelationalConnectionConfig.GetConnectionString()))
        {
            throw new ControlledFailureException(
                "The database connection string has not been configured yet. Use the 'CalvaDor.exe database --connectionString=\"YOUR-CONNECTION-STRING\"' command to configure your database connection string.");
        }

        if (!SqlServerManager.IsValidConnectionString(RelationalConnectionConfig.GetConnectionString(), out var error))
        {
            throw new ControlledFailureException(
                "The connection string is not valid: " + error +
                ". Use the 'CalvaDor.exe database --connectionString=\"YOUR-CONNECTION-STRING\"' command to configure your database connection string.");
        }

        using var mutex = await AcquireMutex(cancellationToken);

        var sqlServerManager = new SqlServerManager(RelationalConnectionConfig, Logger);
        Logger.Information("========== SQL Database Connection Details ========");
        Logger.Information("{ConnectionStringDescription}", sqlServerManager.GetConnectionStringDescription());
        Logger.Information("===================================================");
        sqlServerManager.TestConnection();
        
        byte[] newKey;
        
        // An empty value means generate a new key. A supplied value is trimmed and Base64-decoded,
        // so a malformed string makes Convert throw before any data changes.
        if (string.IsNullOrEmpty(newMasterKeyString))
        {
            Logger.Information("Generating new Master Key");
            newKey = MasterKeyService.GenerateNewMasterKey();
        }
        else
        {
            Logger.Information("Using provided Master Key");
            newKey = Convert.FromBase64String(newMasterKeyString.Trim());
            
            // Check if this key is one that is current, if so bail out as there is nothing to do
            if (MasterKeyService.MasterKeyMatchesDatabase(sqlServerManager, newKey))
            {
                Logger.Information("The provided Master Key is already in use.");
                Logger.Warning("No secrets were rotated!");
                return;
            }
        }
        
        // The already-in-use check comes before the upgrade, so that case exits without touching
        // the schema.
        if (UpgradeDatabase(upgradeDatabase))
        {
            Logger.Warning("The database has been upgraded. Please run this command again to reset all your sensitive data");
            return;
        }

        // Unlike in the lost-key command, this check cannot be skipped, because the current key is
        // passed to the service below as the old key.
        if (!MasterKeyService.ExistingMasterKeyMatchesDatabase(sqlServerManager))
        {
            throw new ControlledFailureException(
                "We were unable to decrypt the CalvaDor X.509 certificate using the current Master Key. This indicates there is something wrong with your current Master Key. If this is the case, run the 'lost-master-key' command to reset it.");
        }

        var oldKey = MasterKeyService.GetExistingMasterKey();
        // Both keys are handed to the service before InitializeStore, so the stores and actions
        // resolved afterwards work with the old and the new key.
        MasterKeyService.UseRotateMasterKeyEncryption(newKey, oldKey);
        await InitializeStore(cancellationToken);

        var report = new RotateMasterKeyReport(newKey);
        // Only the re-encryption actions run here, with no PII scrub.
        await HandleMasterKeyActions(report, cancellationToken);

        Logger.Information("Updating config with new Master Key");
        // Config changes only after every action has committed under the new key.
        MasterKeyService.SetMasterKey(newKey);
        await RecordEvent("Master Key was rotated", cancellationToken);

        await File.WriteAllTextAsync(MasterKeyOutputPath, Convert.ToBase64String(newKey), cancellationToken);
        Logger.Information("Master key exported to: {OutputPath}", MasterKeyOutputPath);

        // Unlike the lost-key command, no certificate file is exported and the report carries no
        // certificate.
        await File.WriteAllTextAsync(MasterKeyReportPath, report.ToString(), cancellationToken);

        Logger.Information("Report exported to: {OutputPath}", MasterKeyReportPath);
        
        if (logReportOutput)
        {
            Logger.Information("{MasterKeyRotationReport:l}", report.ToString(true));
        }
    }

    bool iReallyWantToRotateMyMasterKey;
    bool iHaveBackedUpMyDatabase;
    bool upgradeDatabase;
    /// <summary>
    /// Defaults to empty, which Start treats as a request to generate a new key.
    /// </summary>
    string newMasterKeyString = string.Empty;
    bool logReportOutput;
}
