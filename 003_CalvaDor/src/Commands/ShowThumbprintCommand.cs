using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Initialization;
using Octopus.Core.Model.Configuration;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Serilog;

namespace CalvaDor.Commands
{
    /// <summary>
    /// Prints the thumbprint of the certificate the server shows its Tentacles, so that it can be
    /// given to a Tentacle that should trust this server.
    /// </summary>
    public class ShowThumbprintCommand : AbstractStandardCommand
    {
        readonly Lazy<IRawRelationalStore> storage;
        readonly Lazy<IStoreInitializer> storeInitializer;

        public ShowThumbprintCommand(
            IApplicationInstanceSelector selector,
            ILogger logger,
            Lazy<IRawRelationalStore> storage,
            Lazy<IStoreInitializer> storeInitializer,
            ILogFileOnlyLogger logFileOnlyLogger) : base(selector, logger, logFileOnlyLogger)
        {
            this.storage = storage;
            this.storeInitializer = storeInitializer;
        }

        /// <summary>
        /// Console logging is suppressed so the thumbprint is the only thing written to standard
        /// output, which lets scripts capture it.
        /// </summary>
        public override bool SuppressConsoleLogging => true;

        protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            await base.Start(commandRuntime, cancellationToken);

            // The store must be initialized before a transaction can be opened against it.
            await storeInitializer.Value.Initialize(cancellationToken);

            using var transaction = await storage.Value.BeginTransactionAsync("ShowThumbprintCommand", cancellationToken, System.Data.IsolationLevel.ReadCommitted);
            var configuration = transaction.LoadRequired<CertificateConfiguration>(CertificateConfiguration.GlobalId);
            Console.Write(configuration.Thumbprint);
        }
    }
}
