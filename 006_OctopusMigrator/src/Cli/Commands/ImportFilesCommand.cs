using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core;
using Octopus.Core.Initialization;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Properties;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Diagnostics;
using Octopus.Core.Resources.Users;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.StepPackages;
using Octopus.Diagnostics;
using Octopus.Migrator;
using Octopus.Migrator.DocumentImporters;
using Octopus.Migrator.ExportProcess;
using Octopus.Migrator.ImportProcess;
using Octopus.Migrator.ImportProcess.SourceProviders;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Octopus.Versioning.Semver;

namespace Octopus.Migrator.Cli.Commands
{
    /// <summary>
    /// Command that imports an exported folder after checking the password and version, with
    /// options for dry run, overwrite, force and task logs.
    /// </summary>
    public class ImportFilesCommand : AbstractStandardCommand
    {
        readonly Lazy<ILoggingConfiguration> loggingConfiguration;
        readonly Lazy<IStoreInitializer> storeInitializer;
        readonly Lazy<IRawRelationalStore> storageEngine;
        readonly Lazy<IAttachmentStore> attachmentStore;
        readonly Lazy<IOctopusFileSystem> octopusFileSystem;
        readonly Lazy<IOctopusPaths> octopusPaths;
        readonly Lazy<IEnumerable<IImporter>> importers;
        readonly Lazy<ImportOrder> importOrder;
        readonly IRelationalStorageSerializationConvertersRegistry convertersRegistry;
        readonly Lazy<IRawEventStore> eventStore;
        readonly IIsExportedVersionCompatible isExportedVersionCompatible;
        readonly IStepPackageInitializer stepPackageInitializer;
        readonly Lazy<MigratorAmplitudeAnalyticsService> analyticsService;
        readonly IOctopusKeyAllocator keyAllocator;
        readonly ISystemLog systemLog;
        /// <summary>
        /// Documents whose name already exists are skipped unless --overwrite is given.
        /// </summary>
        ExistingDocumentAction existingDocumentAction = ExistingDocumentAction.Skip;
        string directory;
        string password;
        bool isDryRun;
        bool isForced;
        bool includeTaskLogs;
        bool ignoreVersionCheck;

        public ImportFilesCommand(Lazy<ILoggingConfiguration> loggingConfiguration,
            Lazy<IStoreInitializer> storeInitializer,
            Lazy<IRawRelationalStore> storageEngine,
            Lazy<IAttachmentStore> attachmentStore,
            Lazy<IOctopusFileSystem> octopusFileSystem,
            Lazy<IOctopusPaths> octopusPaths,
            Lazy<IEnumerable<IImporter>> importers,
            Lazy<ImportOrder> importOrder,
            IApplicationInstanceSelector instanceSelector,
            IRelationalStorageSerializationConvertersRegistry convertersRegistry,
            Lazy<IRawEventStore> eventStore,
            IIsExportedVersionCompatible isExportedVersionCompatible,
            Serilog.ILogger logger, ISystemLog systemLog,
            ILogFileOnlyLogger logFileOnlyLogger, 
            IStepPackageInitializer stepPackageInitializer,
            Lazy<MigratorAmplitudeAnalyticsService> analyticsService,
            IOctopusKeyAllocator keyAllocator) : base(instanceSelector, logger, logFileOnlyLogger)
        {
            this.loggingConfiguration = loggingConfiguration;
            this.storeInitializer = storeInitializer;
            this.storageEngine = storageEngine;
            this.attachmentStore = attachmentStore;
            this.octopusFileSystem = octopusFileSystem;
            this.octopusPaths = octopusPaths;
            this.importers = importers;
            this.importOrder = importOrder;
            this.convertersRegistry = convertersRegistry;
            this.eventStore = eventStore;
            this.isExportedVersionCompatible = isExportedVersionCompatible;
            this.systemLog = systemLog;
            this.stepPackageInitializer = stepPackageInitializer;
            this.analyticsService = analyticsService;
            this.keyAllocator = keyAllocator;

            Options.Add("directory=", "Directory for imported files", v => { directory = Path.GetFullPath(v); });
            Options.Add("password=", "Password for any sensitive values", v => { password = v; }, false, true);
            Options.Add("dry-run", "Do not commit changes, just print what would have happened",
                v => { isDryRun = true; });

            Options.Add("overwrite",
                "If a document with the same name already exists, it will be skipped by default. Use --overwrite to force it to be replaced.",
                v => { existingDocumentAction = ExistingDocumentAction.Overwrite; });

            Options.Add("force",
                "Imports even if there are validation errors (CAUTION: this may put the database in a bad state).",
                v => { isForced = true; });

            Options.Add("include-tasklogs", "Include the task log folder as part of the import process",
                v => { includeTaskLogs = true; });

            Options.Add("ignore-version-check",
                "Imports even if the version of the export isn't compatible with the instance (CAUTION: this may put the database in a bad state).",
                v => { ignoreVersionCheck = true; });
        }

        protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            await base.Start(commandRuntime, cancellationToken);

            AssertNotNullOrWhitespace(directory, "directory", null);
            AssertNotNullOrWhitespace(password, "password", null);

            AssertDirectoryExists(directory, null);

            var encryption = StoredMasterKeyEncryption.FromPassword(password, true);

            var jsonSettings = JsonSettings.ForExportedFiles(encryption, convertersRegistry);

            var metadataJson = Path.Combine(directory, "metadata.json");
            // The metadata file marks the folder as an export; without it the directory is refused
            // before any decryption is tried.
            AssertFileExists(metadataJson, "Directory does not contain an Octopus export");

            var metadataFileContent = await File.ReadAllTextAsync(metadataJson, cancellationToken);
            var metadata = JsonConvert.DeserializeObject<ServerMetadata>(metadataFileContent, jsonSettings);

            // The metadata carries a marker that only reads back as "Hello" when decrypted with
            // the export password, so a wrong password or a missing or unreadable marker fails
            // here before anything is written.
            if (metadata?.Hello?.Value != "Hello")
            {
                throw new ControlledFailureException(
                    "The password provided was incorrect, and did not match the password used when the data was exported.");
            }

            // Version compatibility is checked before the store is initialized, so an incompatible
            // export stops the command without touching the database.
            AssertVersion(metadata);

            var store = storageEngine.Value;
            var fileSystem = octopusFileSystem.Value;
            var backup = new ExportedFilesSourceProvider(directory, encryption, fileSystem, jsonSettings, systemLog);
            // Dry run takes precedence over force: with both flags set, nothing is committed.
            var commitBehavior = isDryRun ? ImportCommitBehavior.DryRun : isForced ? ImportCommitBehavior.Force : ImportCommitBehavior.Standard;
            
            var configuration = new ImporterConfiguration(
                                                        importers.Value,
                                                        importOrder.Value,
                                                        commitBehavior,
                                                        existingDocumentAction,
                                                        rawLogImportBehaviour: RawLogImportBehaviour.Standard,
                                                        includeTaskLogs: includeTaskLogs);
            
            // CancellationToken.None is passed, so cancelling the command does not interrupt store
            // or step package initialization.
            await storeInitializer.Value.Initialize(CancellationToken.None);
            await stepPackageInitializer.Initialize(CancellationToken.None);

            using (analyticsService.Value.PostCommandUsageEvent("ImportFilesCommand"))
            {
                new ImportController(
                                    configuration,
                                    store,
                                    attachmentStore.Value,
                                    loggingConfiguration.Value,
                                    metadata,
                                    octopusPaths.Value,
                                    eventStore.Value,
                                    systemLog,
                                    keyAllocator)
                    .Import(backup);
            }
        }

        /// <summary>
        /// Compares the version recorded in the export with this instance's version; an
        /// incompatible pair throws unless --ignore-version-check was given, in which case it only
        /// logs a warning and continues.
        /// </summary>
        void AssertVersion(ServerMetadata metadata)
        {
            // Both versions are parsed as semantic versions, so an unparseable version string in
            // the metadata fails here.
            var instanceVersion = SemVerFactory.Parse(OctopusApplication.InformationalVersion);
            var exportVersion = SemVerFactory.Parse(metadata.DatabaseVersion);

            if (!isExportedVersionCompatible.IsCompatible(exportVersion, instanceVersion))
            {
                if (ignoreVersionCheck)
                {
                    systemLog.Warn(
                        $"The version of the exported files ({metadata.DatabaseVersion}) doesn't match the version of the instance: {instanceVersion}. You have chosen to proceed at your own risk.");
                }
                else
                {
                    throw new ControlledFailureException(
                        $"The version of the exported files ({metadata.DatabaseVersion}) doesn't match the version of the instance: {instanceVersion}. Use --ignore-version-check to proceed at your own risk.");
                }
            }
        }
    }
}
