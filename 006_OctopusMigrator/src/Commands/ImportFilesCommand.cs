/*
 * Imports a directory produced by the export command back into the database. Options fill the
 * directory, password and behavior fields. Start checks them, derives the encryption key from the
 * password and proves the password against metadata.json. It then builds an
 * ExportedFilesSourceProvider and an ImporterConfiguration and runs ImportController.Import. The
 * switches choose the commit behavior and the action for documents that already exist. The
 * injected importers and ImportOrder reach the controller unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Nevermore;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Util;
using Octopus.Core.Security.MasterKey;
using Octopus.Migrator.DocumentImporters;
using Octopus.Migrator.ExportProcess;
using Octopus.Migrator.ImportProcess;
using Octopus.Migrator.ImportProcess.SourceProviders;
using Octopus.Migrator.Support;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Startup;


namespace Octopus.Migrator.Commands
{
    /// <summary>
    /// File import process:
    /// 
    /// - Read encrypted exported files with a supplied password.
    /// 
    /// - Convert them to JSON (not really needed but required due to the design we had)
    /// 
    /// - Map the IDs to a destination ID, either find an equivalent system, or create a new ID for records that do not
    ///   have a destination system.
    ///   
    /// - Convert the JSON to records in the database
    /// </summary>
    public class ImportFilesCommand : AbstractStandardCommand
    {
        readonly Lazy<ILoggingConfiguration> loggingConfiguration;
        readonly Lazy<IStoreInitializer> storeInitializer;
        readonly Lazy<IRelationalStoreFactory> storageEngine;
        readonly Lazy<IAttachmentStore> attachmentStore;
        readonly Lazy<IOctopusFileSystem> octopusFileSystem;
        /// <summary>
        /// Every registered importer is handed to the configuration; this command does not choose
        /// among them.
        /// </summary>
        readonly IEnumerable<IImporter> importers;
        readonly ImportOrder importOrder;
        string directory;
        string password;
        /// <summary>
        /// isDryRun and isForced matter only through the commit-behavior choice in Start, where a
        /// dry run takes precedence.
        /// </summary>
        bool isDryRun;
        bool isForced;
        bool includeTaskLogs;
        /// <summary>
        /// Stays Skip unless --overwrite is given, so by default a document that already exists in
        /// the destination is left as it is.
        /// </summary>
        ExistingDocumentAction existingDocumentAction = ExistingDocumentAction.Skip;
        readonly ILogWithContext log = Log.Octopus();

        public ImportFilesCommand(
            Lazy<ILoggingConfiguration> loggingConfiguration,
            Lazy<IStoreInitializer> storeInitializer,
            Lazy<IRelationalStoreFactory> storageEngine,
            Lazy<IAttachmentStore> attachmentStore,
            Lazy<IOctopusFileSystem> octopusFileSystem,
            IEnumerable<IImporter> importers,
            ImportOrder importOrder,
            IApplicationInstanceSelector instanceSelector)
            : base(instanceSelector)
        {
            this.loggingConfiguration = loggingConfiguration;
            this.storeInitializer = storeInitializer;
            this.storageEngine = storageEngine;
            this.attachmentStore = attachmentStore;
            this.octopusFileSystem = octopusFileSystem;
            this.importers = importers;
            this.importOrder = importOrder;

            Options.Add("directory=", "Directory for imported files", v => directory = Path.GetFullPath(v));
            Options.Add("password=", "Password for any sensitive values", v => password = v);
            Options.Add("dry-run", "Do not commit changes, just print what would have happened", v => isDryRun = true);
            Options.Add(
                "overwrite",
                "If a document with the same name already exists, it will be skipped by default. Use --overwrite to force it to be replaced.",
                v => existingDocumentAction = ExistingDocumentAction.Overwrite);
            Options.Add(
                "force",
                "Imports even if there are validation errors (CAUTION: this may put the database in a bad state).",
                v => isForced = true);
            Options.Add("include-tasklogs", "Include the task log folder as part of the import process", v => includeTaskLogs = true);
        }

        protected override void Start()
        {
            base.Start();

            log.Warn("The import command will soon be deprecated and may no longer be supported. This will be superseded by release promotions.");

            AssertNotNullOrWhitespace(directory, "directory");
            AssertNotNullOrWhitespace(password, "password");
            // Unlike export, the directory must already exist; relative paths were made absolute
            // when the option was parsed.
            AssertDirectoryExists(directory);

            // Derived before any file is read because both the metadata check and the source
            // provider decrypt with it.
            var encryption = StoredMasterKeyEncryption.FromPassword(password);

            var metadataFilePath = Path.Combine(directory, "metadata.json");
            AssertFileExists(metadataFilePath, "Directory does not contain an Octopus export");

            // The metadata file must be read with the export settings; only its Hello field is used to
            // test the password.
            var metadata = JsonConvert.DeserializeObject<ServerMetadata>(File.ReadAllText(Path.Combine(directory, "metadata.json")), JsonSettings.ForExportedFiles(encryption));
            // A mismatch stops the import before the store is initialized or anything is written.
            if (metadata.Hello != "Hello")
            {
                throw new ControlledFailureException("The password provided was incorrect, and did not match the password used when the data was exported.");
            }

            var relationalStore = storageEngine.Value.RelationalStore;
            var fileSystem = octopusFileSystem.Value;
            // Built the same way as the settings used for the metadata check, so documents are
            // read with the same encryption.
            var jsonSettings = JsonSettings.ForExportedFiles(encryption);

            var source = new ExportedFilesSourceProvider(directory, encryption, fileSystem, jsonSettings);
            // Dry run wins over force: --dry-run with --force still gives Rollback, --force alone
            // gives Commit even with validation errors, and no switch gives CommitIfNoErrors.
            var importerCommitBehavior = isDryRun
                ? ImportCommitBehavior.Rollback
                : isForced
                    ? ImportCommitBehavior.Commit
                    : (ImportCommitBehavior?)ImportCommitBehavior.CommitIfNoErrors;

            // The null DateTimeOffset? and RawLogImportBehaviour.Default are fixed here; no option
            // changes them.
            var configuration = new ImporterConfiguration(importers, importOrder, importerCommitBehavior.Value, existingDocumentAction, default(DateTimeOffset?), RawLogImportBehaviour.Default, includeTaskLogs);
            // Store initialization comes after all argument and password checks and before the
            // controller receives the relational store.
            storeInitializer.Value.Initialize();
            // The deserialized metadata is passed on, so the controller gets the export's server
            // metadata along with the configuration.
            var controller = new ImportController(configuration, relationalStore, attachmentStore.Value, loggingConfiguration.Value, metadata);
            controller.Import(source);
        }
    }
}
