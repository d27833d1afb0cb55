/*
 * Replaces a lost master key. After the confirmation, connection string and mutex checks, it
 * generates a new key, resets encrypted data through the base class actions, may scrub PII, and
 * writes the new key, certificate and report to the working directory. IsRotate is false, so every
 * action calls Reset rather than Rotate. The key service switches to lost-key encryption before
 * InitializeStore and the actions run. The new key is saved to config only after the certificate
 * can be read back with it. A run that applies a schema upgrade stops early and must be repeated.
 */
using System.Security.Cryptography.X509Certificates;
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

public class LostMasterKeyCommand : AbstractMasterKeyCommand
{
    public LostMasterKeyCommand(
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
        // Each switch only sets a field, and Start reads the fields. The two confirmation switches
        // are checked before the database is contacted.
        Options.Add("iReallyWantToResetAllMySensitiveData",
                    "Confirm you really want to generate a new Master Key and reset all your sensitive data.",
                    _ => iReallyWantToResetAllMySensitiveData = true);
        Options.Add("iHaveBackedUpMyDatabase",
                    "Confirm you have taken a backup of your database in its current state. If something goes wrong at least you can start again from that point in time.",
                    _ => iHaveBackedUpMyDatabase = true);
        Options.Add("upgradeDatabase",
                    "Confirm you are willing to let Octopus upgrade the schema of your database so it can safely load and save data in the expected format.",
                    _ => upgradeDatabase = true);
        Options.Add("skipCurrentMasterKeyTest",
                    "By default this command will test whether the existing Master Key can decrypt the CalvaDor X.509 certificate. Use this switch if you are certain you want to ignore the results of this test.",
                    _ => skipCurrentMasterKeyTest = true);
        Options.Add("scrubPii",
                    "Use this switch to scrub all personally identifiable information from the database.",
                    _ => scrubPii = true);
        Options.Add("logReportOutput",
                    "Print lost master key output to stdout for diagnosis and reporting.",
                    _ => logReportOutput = true);
        // This sets a static flag on the upgrade precondition type, so it affects every upgrade
        // run in the process, not only this command's.
        Options.Add(
            "skipLicenseCheck",
            "Skips the license check when performing a schema upgrade",
            _ => LicenseComplianceDatabaseUpgradePreCondition.SkipLicenseCheck = true
        );
    }

    protected override bool IsRotate => false;

    protected async override Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
    {
        await base.Start(commandRuntime, cancellationToken);

        if (!iReallyWantToResetAllMySensitiveData)
        {
            throw new ControlledFailureException(
                "Please confirm you really want to GENERATE A NEW MASTER KEY and RESET ALL YOUR SENSITIVE DATA. Execute this command again adding the --iReallyWantToResetAllMySensitiveData argument.");
        }

        if (!iHaveBackedUpMyDatabase)
        {
            throw new ControlledFailureException(
                "Please confirm you have taken a backup of your database in its current state. If something goes wrong you can restore that backup and try again. Execute this command again adding the --iHaveBackedUpMyDatabase argument.");
        }

        // The connection string is checked first for being blank and then for being valid, both
        // before the mutex is taken, so configuration mistakes fail without touching the cluster
        // lock.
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

        // The using declaration keeps the lock until Start returns, including on exceptions and
        // early returns.
        using var mutex = await AcquireMutex(cancellationToken);

        var sqlServerManager = new SqlServerManager(RelationalConnectionConfig, Logger);
        Logger.Information("========== SQL Database Connection Details ========");
        Logger.Information("{ConnectionStringDescription}", sqlServerManager.GetConnectionStringDescription());
        Logger.Information("===================================================");
        // The connection is tested before any upgrade or key work, so an unreachable database
        // fails here.
        sqlServerManager.TestConnection();
        
        // A run that applies an upgrade stops here. The reset happens on the next run, when
        // UpgradeDatabase returns false.
        if (UpgradeDatabase(upgradeDatabase))
        {
            Logger.Warning("The database has been upgraded. Please run this command again to reset all your sensitive data");
            return;
        }

        // If the current key still decrypts the certificate, the key is not lost, so the command
        // refuses to continue. With --skipCurrentMasterKeyTest the test is not run at all.
        if (!skipCurrentMasterKeyTest && MasterKeyService.ExistingMasterKeyMatchesDatabase(sqlServerManager))
        {
            throw new ControlledFailureException(
                "We were able to decrypt the CalvaDor X.509 certificate using the current Master Key. This indicates there is nothing wrong with your Master Key. If you are certain you still want to generate a new Master Key and reset all your sensitive data please run this command again adding the --skipCurrentMasterKeyTest argument.");
        }
        
        var newKey = MasterKeyService.GenerateNewMasterKey();
        
        // Selected before InitializeStore and the actions, which then work under this mode with
        // newKey.
        MasterKeyService.UseLostMasterKeyEncryption(newKey);
        await InitializeStore(cancellationToken);
        
        var report = new LostMasterKeyReport(newKey);
        await HandleMasterKeyActions(report, cancellationToken);
        
        // The scrub runs after the reset actions have committed and in its own transaction, so a
        // scrub failure leaves the reset in place.
        if (scrubPii)
        {
            await HandleScrubPiiAction(report, cancellationToken);
        }
        
        // Reads the certificate back from the database with newKey. A null result stops the
        // command before the new key is saved to config.
        var newCertificate = MasterKeyService.GetCertificate(sqlServerManager, newKey);
        
        if (newCertificate == null)
        {
            throw new ControlledFailureException("Could not find new CalvaDor X.509 certificate");
        }

        Logger.Information("Updating config with new Master Key");
        // Config is updated only after the data and certificate are in place under the new key,
        // and the audit event is recorded after that.
        MasterKeyService.SetMasterKey(newKey);
        await RecordEvent("Master Key was replaced after being lost.", cancellationToken);

        // The key file holds the key as Base64, which is also the password string used for the PFX
        // export below.
        await File.WriteAllTextAsync(MasterKeyOutputPath, Convert.ToBase64String(newKey), cancellationToken);
        Logger.Information("Master key exported to: {OutputPath}", MasterKeyOutputPath);

        await File.WriteAllBytesAsync(CertificateOutputPath,
                                      newCertificate.Export(X509ContentType.Pfx, Convert.ToBase64String(newKey)),
                                      cancellationToken);
        
        Logger.Information("CalvaDor X.509 certificate exported to: {OutputPath}", CertificateOutputPath);
        Logger.Information("Note: the password for this certificate is your new Master Key");
        
        // The file copy includes the certificate through WithCertificate, while the optional log
        // copy uses ToString(true) on the report alone.
        await File.WriteAllTextAsync(MasterKeyReportPath, report.WithCertificate(newCertificate).ToString(), cancellationToken);
        Logger.Information("Report exported to: {OutputPath}", MasterKeyReportPath);

        if (logReportOutput)
        {
            Logger.Information("{MasterKeyRotationReport:l}", report.ToString(true));
        }
    }

    /// <summary>
    /// Flags set by the switches in the constructor. Each one stays false unless its switch is
    /// given.
    /// </summary>
    bool iReallyWantToResetAllMySensitiveData;
    bool iHaveBackedUpMyDatabase;
    bool upgradeDatabase;
    bool skipCurrentMasterKeyTest;
    bool scrubPii;
    bool logReportOutput;
}
