/*
 * Creates a new certificate for either the gRPC or the default certificate configuration and can
 * export it as a password-protected PFX file, replace the stored one, or both. Start validates the
 * options and parses the type before taking the cluster-wide mutex. Under the mutex it initializes
 * the store and calls GenerateCertificate for the chosen configuration document.
 * GenerateCertificate loads the current certificate inside a read-committed transaction and
 * generates a replacement under the same name. It writes the export file first, then with
 * --replace updates the document, commits and votes for a restart.
 */
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core;
using Octopus.Core.Certificates;
using Octopus.Core.Initialization;
using Octopus.Core.Model.Configuration;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Threading;
using Octopus.Data.Model.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Serilog;

namespace CalvaDor.Commands
{
    public class NewCertificateCommand : AbstractStandardCommand
    {
        readonly Lazy<IRawRelationalStore> storage;
        readonly Lazy<IStoreInitializer> storeInitializer;
        readonly Lazy<ICertificateGenerator> certificateGenerator;
        readonly Lazy<INonThrottledClusterWideMutex> clusterWideMutex;

        bool replace;
        string? exportPfx;
        string? password;
        string? certificateType;

        public NewCertificateCommand(
            IApplicationInstanceSelector selector,
            ILogger logger,
            Lazy<IRawRelationalStore> storage,
            Lazy<IStoreInitializer> storeInitializer,
            Lazy<ICertificateGenerator> certificateGenerator,
            ILogFileOnlyLogger logFileOnlyLogger,
            Lazy<INonThrottledClusterWideMutex> clusterWideMutex) : base(selector, logger, logFileOnlyLogger)
        {
            this.storage = storage;
            this.storeInitializer = storeInitializer;
            this.certificateGenerator = certificateGenerator;
            this.clusterWideMutex = clusterWideMutex;
            // Without this flag the stored certificate is never changed and the transaction is
            // never committed.
            Options.Add("replace", "Replaces the existing certificate that CalvaDor uses to authenticate itself", v => replace = true);
            Options.Add("export-pfx=", "Exports the new certificate to the specified file; for use with the import-certificate command", v => exportPfx = v);
            Options.Add("pfx-password=", "The password to use for the exported pfx file", v => password = v, false, true);
            Options.Add("type=", "Sets which certificate will be updated. Valid options are: 'tentacle' or 'grpc'. Default: 'tentacle'", v => certificateType = v);
            StandardInitializationOptionExtensionMethods.AddSkipDatabaseCompatabilityCheck(Options);
            StandardInitializationOptionExtensionMethods.AddSkipDatabaseSchemaUpgradeCheck(Options);
        }

        protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            await base.Start(commandRuntime, cancellationToken);

            // Without --replace the command has to export, otherwise the new certificate would go
            // nowhere.
            if (!replace)
            {
                AssertNotNullOrWhitespace(exportPfx, "export-pfx", "--export-pfx must be supplied if replace is not specified");
            }

            // The type is parsed before the mutex is taken, so a bad --type value fails without
            // locking.
            var certType = CertificateCommandHelpers.ParseCertificateType(certificateType);

            using (await clusterWideMutex.Value.Acquire(CommandLineClusterWideMutexName, cancellationToken))
            {
                // The store is initialized under the mutex, before the certificate document is
                // loaded.
                await storeInitializer.Value.Initialize(cancellationToken);

                // Every value other than Grpc selects the default CertificateConfiguration
                // document.
                if (certType == CertificateType.Grpc)
                {
                    await GenerateCertificate<GrpcCertificateConfiguration>(GrpcCertificateConfiguration.SingletonId, "gRPC", cancellationToken);
                }
                else
                {
                    await GenerateCertificate<CertificateConfiguration>(CertificateConfiguration.GlobalId, "Tentacle", cancellationToken);
                }
            }
        }

        async Task GenerateCertificate<TCertificateConfiguration>(string configurationId, string certificateTypeName, CancellationToken cancellationToken)
            where TCertificateConfiguration : ConfigurationDocument, ICertificateConfiguration
        {
            Logger.Information("Generating {CertificateType} certificate...", certificateTypeName);

            // Loading and updating share this transaction, and the update takes effect only once
            // it is committed.
            using var transaction = await storage.Value.BeginTransactionAsync(nameof(NewCertificateCommand), cancellationToken, IsolationLevel.ReadCommitted);
            var oldCertificate = transaction.LoadRequired<TCertificateConfiguration>(configurationId);

            Logger.Information("The CalvaDor currently uses a {CertificateType} certificate with thumbprint:", certificateTypeName);
            Logger.Information("{Thumbprint}", oldCertificate.Thumbprint);

            // The new certificate keeps the old certificate's name, so only the key material and
            // thumbprint change.
            var newCertificate = certificateGenerator.Value.GenerateNew(oldCertificate.Name);

            Logger.Information("A new {CertificateType} certificate has been generated with thumbprint:", certificateTypeName);
            Logger.Information("{Thumbprint}", newCertificate.Thumbprint);

            // The export happens before any replacement, so the file is written even when
            // --replace is absent. File.WriteAllBytesAsync creates the file or overwrites an
            // existing one. The password may be null.
            if (!string.IsNullOrEmpty(exportPfx))
            {
                var bytes = newCertificate.Export(X509ContentType.Pfx, password);
                await File.WriteAllBytesAsync(exportPfx!, bytes, cancellationToken);
                Logger.Information("The new {CertificateType} certificate has been written to {CertificatePfx}", certificateTypeName, exportPfx);
            }

            if (replace)
            {
                // Updating the document, committing and voting for a restart happen in this order,
                // so a restart is requested only after the new certificate has been stored.
                oldCertificate.ChangeX509Certificate(newCertificate);
                Logger.Information("The {CertificateType} certificate {CertificateName} was updated", certificateTypeName, oldCertificate.Name);
                transaction.Update(oldCertificate);
                await transaction.CommitAsync(cancellationToken);
                VoteForRestart();
            }
        }
    }
}
