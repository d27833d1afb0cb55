/*
 * Exports the database's documents and attachments to a directory of files, with sensitive values
 * encrypted by a key derived from a password. The constructor registers command-line options that
 * fill the directory, password and flag fields. Start checks those values, builds an
 * ExporterConfiguration through the overridable Config method, checks disk space and initializes
 * the store. It then hands everything to ExportController.Export. The lazy dependencies are first
 * resolved in Start, after the option checks.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Security.MasterKey;
using Octopus.Migrator.ExportProcess;
using Octopus.Migrator.Support;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Octopus.Time;
using Octopus.Core.RelationalStorage;

namespace Octopus.Migrator.Commands
{
    /// <summary>
    /// Export only needs a connection to the database, it does not need a
    /// license, or an Octopus home directory.
    /// </summary>
    public class ExportCommand : AbstractStandardCommand
    {
        readonly ILogWithContext log = Log.Octopus();
        protected readonly Lazy<IStoreInitializer> storeInitializer;
        protected readonly Lazy<IRelationalStoreFactory> storageEngine;
        protected readonly Lazy<IAttachmentStore> attachmentStore;
        protected readonly Lazy<IOctopusFileSystem> octopusFileSystem;
        protected readonly IClock clock;
        /// <summary>
        /// Set from the option as a full path, so a relative value is resolved against the
        /// process's current directory when the options are parsed.
        /// </summary>
        protected string directory;
        protected string password;
        /// <summary>
        /// Both flags stay false unless their switch is given, and the switch's value is ignored.
        /// </summary>
        protected bool includeTaskLogs;
        protected bool cleanDirectory;
        
        public ExportCommand(
            Lazy<IStoreInitializer> storeInitializer,
            Lazy<IRelationalStoreFactory> storageEngine,
            Lazy<IAttachmentStore> attachmentStore,
            Lazy<IOctopusFileSystem> octopusFileSystem,
            IApplicationInstanceSelector instanceSelector,
            IClock clock)
            : base(instanceSelector)
        {
            this.storeInitializer = storeInitializer;
            this.storageEngine = storageEngine;
            this.attachmentStore = attachmentStore;
            this.octopusFileSystem = octopusFileSystem;
            this.clock = clock;

            Options.Add("directory=", "Directory for exported files", v => directory = Path.GetFullPath(v));
            Options.Add("clean", "Remove all contents of directory before exporting files; This cannot be undone", v => cleanDirectory = true);
            Options.Add("password=", "Password to encrypt any sensitive values", v => password = v);
            Options.Add("include-tasklogs", "Include the task log folder as part of the export", v => includeTaskLogs = true);
        }

        protected override void Start()
        {
            base.Start();

            log.Warn("The export command will soon be deprecated and may no longer be supported. This will be superseded by release promotions.");

            // Directory and password are both required, and these checks run before any lazy
            // dependency is resolved here, so a bad invocation fails before the store or file
            // system is created.
            AssertNotNullOrWhitespace(directory, "directory");
            AssertNotSpecialLocation(directory);
            AssertNotNullOrWhitespace(password, "password");
            AssertFileDoesNotExist(directory);

            var relationalStore = storageEngine.Value.RelationalStore;
            var fileSystem = octopusFileSystem.Value;
            // The same password-derived encryption goes into both the JSON settings and the
            // configuration, so the import command must be given this password to read the files
            // back.
            var encryption = StoredMasterKeyEncryption.FromPassword(password);
            var jsonSettings = JsonSettings.ForExportedFiles(encryption);
            var configuration = Config(encryption, jsonSettings);
            // Checked against the fixed amount passed here before the store is initialized or any
            // file is written.
            fileSystem.EnsureDiskHasEnoughFreeSpace(directory, 2097152L);
            storeInitializer.Value.Initialize();

            var controller = new ExportController(configuration, relationalStore, attachmentStore.Value, fileSystem, clock);

            controller.Export();
        }

        /// <summary>
        /// Virtual so a derived command can supply a different configuration; the default passes
        /// the parsed directory and both flags through unchanged.
        /// </summary>
        protected virtual ExporterConfiguration Config(StoredMasterKeyEncryption encryption, JsonSerializerSettings jsonSettings)
        {
            return new ExporterConfiguration(directory, encryption, jsonSettings, includeTaskLogs, cleanDirectory);
        }
    }
}
