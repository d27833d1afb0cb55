/*
 * Imports a directory written by the space export back into the store. Start checks the directory
 * and password, derives the encryption from the password and proves it by reading metadata.json.
 * It then builds an importer configuration from the options and runs an ImportController over an
 * ExportedFilesSourceProvider. The metadata read from the directory is passed on to the
 * controller. The store is initialized only after the password check succeeds and the
 * configuration has been built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Nevermore;
using Newtonsoft.Json;
using Octopus.Core;
using Octopus.Core.Initialization;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Diagnostics;
using Octopus.Migrator.DocumentImporters;
using Octopus.Migrator.ExportProcess;
using Octopus.Migrator.ImportProcess;
using Octopus.Migrator.ImportProcess.SourceProviders;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Commands
{
    public class SpaceImportFilesCommand : AbstractStandardCommand
    {
        readonly Lazy<ILoggingConfiguration> loggingConfiguration;
        readonly Lazy<IStoreInitializer> storeInitializer;
        readonly Lazy<IRawRelationalStore> storageEngine;
        readonly Lazy<IAttachmentStore> attachmentStore;
        readonly Lazy<IOctopusFileSystem> octopusFileSystem;
        readonly IEnumerable<IImporter> importers;
        /// <summary>
        /// Injected ready-made here, whereas MigrateCommand builds its ImportOrder from the
        /// importers.
        /// </summary>
        readonly ImportOrder importOrder;
        string directory;
        string password;
        bool isDryRun;
        bool isForced;
        bool includeTaskLogs;
        /// <summary>
        /// Defaults to Skip, and --overwrite switches it to Overwrite; this is the opposite of
        /// MigrateCommand's default.
        /// </summary>
        ExistingDocumentAction existingDocumentAction = ExistingDocumentAction.Skip;

        public SpaceImportFilesCommand(Lazy<ILoggingConfiguration> loggingConfiguration,
            Lazy<IStoreInitializer> storeInitializer,
            Lazy<IRawRelationalStore> storageEngine,
            Lazy<IAttachmentStore> attachmentStore,
            Lazy<IOctopusFileSystem> octopusFileSystem,
            IEnumerable<IImporter> importers,
            ImportOrder importOrder,
            IApplicationInstanceSelector instanceSelector,
            Serilog.ILogger logger,
            ILogFileOnlyLogger logFileOnlyLogger) : base(instanceSelector, logger, logFileOnlyLogger)
        {
            this.loggingConfiguration = loggingConfiguration;
            this.storeInitializer = storeInitializer;
            this.storageEngine = storageEngine;
            this.attachmentStore = attachmentStore;
            this.octopusFileSystem = octopusFileSystem;
            this.importers = importers;
            this.importOrder = importOrder;
            Options.Add("directory=", "Directory for imported files", s => directory = Path.GetFullPath(s));
            Options.Add("password=", "Password for any sensitive values", s => password = s);
            Options.Add("dry-run", "Do not commit changes, just print what would have happened", s => isDryRun = true);
            Options.Add("overwrite", "If a document with the same name already exists, it will be skipped by default. Use --overwrite to force it to be replaced.", s => existingDocumentAction = ExistingDocumentAction.Overwrite);
            Options.Add("force", "Imports even if there are validation errors (CAUTION: this may put the database in a bad state).", s => isForced = true);
            Options.Add("include-tasklogs", "Include the task log folder as part of the import process", s => includeTaskLogs = true);
        }

        protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            await base.Start(commandRuntime, cancellationToken);

            AssertNotNullOrWhitespace(directory, "directory");
            AssertNotNullOrWhitespace(password, "password");
            // Unlike the export command, the import requires the directory to exist already.
            AssertDirectoryExists(directory);

            var encryption = StoredMasterKeyEncryption.FromPassword(password);

            var metadataFile = Path.Combine(directory, "metadata.json");
            AssertFileExists(metadataFile, "Directory does not contain an Octopus export");
            // The metadata is read with the encryption settings; only the Hello field
            // comparison below decides whether the password matched.
            var serverMetadata = JsonConvert.DeserializeObject<ServerMetadata>(File.ReadAllText(Path.Combine(directory, "metadata.json")), JsonSettings.ForExportedFiles(encryption));
            // This check comes before store initialization, so a wrong password leaves the store
            // untouched.
            if (serverMetadata.Hello != "Hello")
                throw new ControlledFailureException("The password provided was incorrect, and did not match the password used when the data was exported.");

            var database = storageEngine.Value;
            var fileSystem = octopusFileSystem.Value;
            var settings = JsonSettings.ForExportedFiles(encryption);
            var source = new ExportedFilesSourceProvider(directory, encryption, fileSystem, settings);

            // A dry run takes precedence over force, so --dry-run --force still rolls back. With
            // neither flag Commit is chosen, and with only --force validation errors do not block
            // the commit.
            var commitBehavior = isDryRun
                ? ImportCommitBehavior.Rollback
                : isForced
                    ? ImportCommitBehavior.CommitDespiteValidationErrors
                    : ImportCommitBehavior.Commit;

            // Passes null for the age cutoff and Default for raw-log handling; task logs are
            // included only with --include-tasklogs.
            var config = new ImporterConfiguration(importers, importOrder, commitBehavior, existingDocumentAction, null, RawLogImportBehaviour.Default, includeTaskLogs);

            await storeInitializer.Value.Initialize(cancellationToken);

            // serverMetadata here is the metadata read from the exported directory, not fixed
            // values.
            var controller = new ImportController(config, ExportController.OpenDocumentStore(database), attachmentStore.Value, loggingConfiguration.Value, serverMetadata);
            controller.Import(source);
        }
    }
}
