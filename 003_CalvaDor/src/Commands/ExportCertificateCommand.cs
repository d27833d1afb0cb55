/*
 * Writes a stored server certificate to a password-protected PFX file. Start checks that an output
 * path was given and picks the gRPC or Tentacle certificate from the type option. It initializes
 * the relational store and then calls one generic export method. That method loads the matching
 * configuration document in a read-committed transaction and converts it to an X509 certificate.
 * The certificate is exported as PFX bytes and written to the file.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Configuration;
using Octopus.Core.Diagnostics;
using Octopus.Core.Initialization;
using Octopus.Core.Model.Configuration;
using Octopus.Core.RelationalStorage;
using CalvaDor.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared;
using Octopus.Shared.Internals.Options;
using Octopus.Shared.Security.Certificates;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Serilog;

namespace CalvaDor.Commands
{
    public class ExportCertificateCommand : AbstractStandardCommand
    {
        readonly Lazy<IRawRelationalStore> storage;
        readonly Lazy<IStoreInitializer> storeInitializer;
        /// <summary>
        /// The exportFile, password and certificateType fields are filled by the option callbacks
        /// during argument parsing and read later in Start.
        /// </summary>
        string exportFile;
        string password;
        string certificateType;

        public ExportCertificateCommand(
            IApplicationInstanceSelector selector,
            ILogger logger,
            Lazy<IRawRelationalStore> storage,
            Lazy<IStoreInitializer> storeInitializer,
            ILogFileOnlyLogger logFileOnlyLogger) : base(selector, logger, logFileOnlyLogger)
        {
            this.storage = storage;
            this.storeInitializer = storeInitializer;
            Options.Add("export-pfx=", "The filename to which to export the certificate", v => exportFile = v);
            // The password is handed straight to X509Certificate.Export as the PFX password.
            Options.Add("pfx-password=", "The password to use for the exported pfx file", v => password = v, requiresArgument:true);
            Options.Add("type=", "Sets which certificate will be exported. Valid options are: 'tentacle' or 'grpc'. Default: 'tentacle'", v => certificateType = v);
        }

        protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            await base.Start(commandRuntime, cancellationToken);

            // The path is checked before the store is touched, so a missing --export-pfx fails
            // without any database work.
            AssertNotNullOrWhitespace(exportFile, "export-pfx");

  
            // Only a Grpc result selects the gRPC certificate; every other value takes the
            // Tentacle branch below.
            var certType = CertificateCommandHelpers.ParseCertificateType(certificateType);

            // The store is initialized before the export opens a transaction against it.
            await storeInitializer.Value.Initialize(cancellationToken);
            
            // Each certificate type is paired with its own document id and a display name that is
            // used only in the log messages.
            if (certType == CertificateType.Grpc)
                await ExportCertificate<GrpcCertificateConfiguration>(GrpcCertificateConfiguration.SingletonId, "gRPC", cancellationToken);
            else
                await ExportCertificate<CertificateConfiguration>(CertificateConfiguration.GlobalId, "Tentacle", cancellationToken);
        }
        
        /// <summary>
        /// The constraint lets one method load either configuration type from the store as a
        /// document and treat it as a certificate configuration.
        /// </summary>
        private async Task ExportCertificate<TCertificateConfiguration>(
            string configurationId, 
            string certificateTypeName,
            CancellationToken cancellationToken) 
            where TCertificateConfiguration : Octopus.Data.Model.Configuration.ConfigurationDocument, ICertificateConfiguration
        {
            Logger.Information("Exporting {CertificateType} certificate...", certificateTypeName);

            // The transaction only reads and is never committed; it is disposed when the method
            // returns.
            using var transaction = await storage.Value.BeginTransactionAsync("ExportCertificateCommand", cancellationToken, System.Data.IsolationLevel.ReadCommitted);
            var configuration = transaction.LoadRequired<TCertificateConfiguration>(configurationId);
            var certificate = configuration.AsX509Certificate(Logger);
            // The certificate is serialized in PFX format, protected by the password from
            // --pfx-password.
            var data = certificate.Export(X509ContentType.Pfx, password);
            // File.WriteAllBytesAsync creates the file or overwrites an existing one at that path.
            await File.WriteAllBytesAsync(exportFile, data, cancellationToken);
            Logger.Information("The {CertificateType} certificate has been written to {ExportFilename}", certificateTypeName, exportFile);
        }
    }
}
