/*
 * Exports the store's documents to a directory and encrypts sensitive values under a password. The
 * options fill the protected fields. Start checks the directory and password, derives the
 * encryption from the password and asks the virtual Config for the exporter configuration. It then
 * checks free disk space, initializes the store and runs an ExportController over a document store
 * opened on the raw relational store. Subclasses change what is exported only by overriding
 * Config. SpaceImportFilesCommand reads such output back with the same password-derived encryption
 * and exported-files JSON settings.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Nevermore;
using Newtonsoft.Json;
using Octopus.Core;
using Octopus.Core.Initialization;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Diagnostics;
using Octopus.Migrator.ExportProcess;
using Octopus.Migrator.Pipeline;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Octopus.Time;

namespace Octopus.Migrator.Commands
{
    public class SpaceExportCommand : AbstractStandardCommand
    {
        protected readonly Lazy<IStoreInitializer> storeInitializer;
        protected readonly Lazy<IRawRelationalStore> storageEngine;
        protected readonly Lazy<IAttachmentStore> attachmentStore;
        protected readonly Lazy<IOctopusFileSystem> octopusFileSystem;
        protected readonly IClock clock;
        /// <summary>
        /// These fields are protected so that a Config override in a subclass can read the parsed
        /// option values.
        /// </summary>
        protected string directory;
        protected string password;
        protected bool includeTaskLogs;
        protected bool cleanDirectory;

        public SpaceExportCommand(Lazy<IStoreInitializer> storeInitializer,
            Lazy<IRawRelationalStore> storageEngine,
            Lazy<IAttachmentStore> attachmentStore,
            Lazy<IOctopusFileSystem> octopusFileSystem,
            IApplicationInstanceSelector instanceSelector,
            IClock clock,
            Serilog.ILogger logger,
            ILogFileOnlyLogger logFileOnlyLogger) : base(instanceSelector, logger, logFileOnlyLogger)
        {
            this.storeInitializer = storeInitializer;
            this.storageEngine = storageEngine;
            this.attachmentStore = attachmentStore;
            this.octopusFileSystem = octopusFileSystem;
            this.clock = clock;

            Options.Add("directory=", "Directory for exported files", s => directory = Path.GetFullPath(s));
            // This command only forwards the flag in the exporter configuration; it deletes
            // nothing itself.
            Options.Add("clean", "Remove all contents of directory before exporting files; This cannot be undone", s => cleanDirectory = true);
            Options.Add("password=", "Password to encrypt any sensitive values", s => password = s);
            Options.Add("include-tasklogs", "Include the task log folder as part of the export", s => includeTaskLogs = true);
        }

        protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            await base.Start(commandRuntime, cancellationToken);

            AssertNotNullOrWhitespace(directory, "directory");
            AssertNotSpecialLocation(directory);
            // A path that names an existing file is refused with the message shown.
            AssertFileDoesNotExist(directory, $"Cannot create directory, file exists '{directory}'");
            AssertNotNullOrWhitespace(password, "password");

            var database = storageEngine.Value;
            var fileSystem = octopusFileSystem.Value;
            // The same password must be given again on import, where the encryption is derived the
            // same way.
            var encryption = StoredMasterKeyEncryption.FromPassword(password);
            var jsonSettings = JsonSettings.ForExportedFiles(encryption);

            // Config is virtual: SpacePartialExportCommand returns a PartialExporterConfiguration
            // here. The constant below is 2 * 1024 * 1024 = 2,097,152 bytes, and the 1024L makes
            // it a long.
            var config = Config(encryption, jsonSettings);

            // Check to see if there is at least 2 MB free space.
            fileSystem.EnsureDiskHasEnoughFreeSpace(directory, 2 * 1024L * 1024);

            // The store is initialized only after all checks pass, and before the controller opens
            // it.
            await storeInitializer.Value.Initialize(cancellationToken);

            // The controller reads through a document store opened on the raw relational store
            // rather than on the store factory.
            var controller = new ExportController(config, ExportController.OpenDocumentStore(database), attachmentStore.Value, fileSystem, clock);
            controller.Export();
        }

        protected virtual ExporterConfiguration Config(StoredMasterKeyEncryption encryption, JsonSerializerSettings jsonSettings)
        {
            return new ExporterConfiguration(directory, encryption, jsonSettings, includeTaskLogs, cleanDirectory);
        }
    }
}
