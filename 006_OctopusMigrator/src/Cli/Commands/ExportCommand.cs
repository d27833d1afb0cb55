using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core;
using Octopus.Core.Configuration;
using Octopus.Core.Initialization;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Diagnostics;
using Octopus.Core.Resources.Users;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.StepPackages;
using Octopus.Core.Variables;
using Octopus.Diagnostics;
using Octopus.Migrator;
using Octopus.Migrator.ExportProcess;
using Octopus.Shared;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Octopus.Time;

namespace Octopus.Migrator.Cli.Commands
{
    /// <summary>
    /// Command that writes the stored data to encrypted files in a folder, optionally with task
    /// logs, with inline scripts handled as chosen.
    /// </summary>
    public class ExportCommand : AbstractStandardCommand
    {
        readonly Lazy<IStoreInitializer> storeInitializer;
        readonly Lazy<IRawRelationalStore> storageEngine;
        readonly Lazy<IAttachmentStore> attachmentStore;
        readonly Lazy<IOctopusFileSystem> octopusFileSystem;
        readonly Lazy<IOctopusPaths> octopusPaths;
        readonly IClock clock;
        readonly IRelationalStorageSerializationConvertersRegistry convertersRegistry;
        readonly Lazy<IRawEventStore> eventStore;
        readonly IStepPackageInitializer stepPackageInitializer;
        readonly Lazy<MigratorAmplitudeAnalyticsService> analyticsService;
        readonly ISystemLog systemLog;

        protected string directory;
        protected string password;
        protected bool includeTaskLogs;
        protected bool cleanDirectory;
        protected string inlineScriptHandlingString;
        protected ExporterConfiguration.InlineScriptBehaviour inlineScriptHandling = DefaultInlineScriptHandling;
        
        static readonly ExporterConfiguration.InlineScriptBehaviour DefaultInlineScriptHandling
            = ExporterConfiguration.InlineScriptBehaviour.CreateAllPersistedScriptsInRepository;

        static readonly string InlineScriptHandlingOptionsHelp
            = $"Valid options for --inline-scripts are {Enum.GetNames(typeof(ExporterConfiguration.InlineScriptBehaviour)).CommaSeparate()}.";

        public ExportCommand(
            Lazy<IStoreInitializer> storeInitializer,
            Lazy<IRawRelationalStore> storageEngine,
            Lazy<IAttachmentStore> attachmentStore,
            Lazy<IOctopusFileSystem> octopusFileSystem,
            Lazy<IOctopusPaths> octopusPaths,
            IApplicationInstanceSelector instanceSelector,
            IClock clock,
            IRelationalStorageSerializationConvertersRegistry convertersRegistry,
            Lazy<IRawEventStore> eventStore,
            Serilog.ILogger logger,
            ISystemLog systemLog,
            ILogFileOnlyLogger logFileOnlyLogger,
            IStepPackageInitializer stepPackageInitializer,
            Lazy<MigratorAmplitudeAnalyticsService> analyticsService) : base(instanceSelector, logger, logFileOnlyLogger)
        {
            this.storeInitializer = storeInitializer;
            this.storageEngine = storageEngine;
            this.attachmentStore = attachmentStore;
            this.octopusFileSystem = octopusFileSystem;
            this.octopusPaths = octopusPaths;
            this.clock = clock;
            this.convertersRegistry = convertersRegistry;
            this.eventStore = eventStore;
            this.systemLog = systemLog;
            this.stepPackageInitializer = stepPackageInitializer;
            this.analyticsService = analyticsService;
            Options.Add(
                "directory=",
                "The target directory for the exported data files. This directory will be created if it does not already exist. Use the --clean argument to purge an existing directory before exporting the data files.",
                v => { directory = System.IO.Path.GetFullPath(v); }
            );
            Options.Add(
                "clean",
                "[Optional] Remove all contents of target directory before exporting the data files. This cannot be undone.",
                v => { cleanDirectory = true; }
            );
            Options.Add(
                "password=",
                "Password used to encrypt any sensitive values. This is the password you will use when importing the data into another CalvaDor.",
                v => { password = v; },
                false,
                true
            );
            Options.Add(
                "include-tasklogs",
                "[Optional] Use this argument to include the task log folder as part of the data export. Default is to ignore task logs.",
                v => { includeTaskLogs = true; }
            );
            Options.Add(
                "inline-scripts=",
                $"[Optional] Use this argument to choose how inline scripts in your deployment processes will be exported. {InlineScriptHandlingOptionsHelp} Default is {DefaultInlineScriptHandling}.",
                v => { inlineScriptHandlingString = v; }
            );
        }

        protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            await base.Start(commandRuntime, cancellationToken);

            AssertNotNullOrWhitespace(directory, "directory", null);
            // Checked right after the null check because the later clean option may purge
            // everything in the directory, which would be destructive for a special location.
            AssertNotSpecialLocation(directory);
            AssertNotNullOrWhitespace(password, "password", null);
            // A plain file already sitting at the target path is rejected here, so the directory
            // can later be created or cleaned without clobbering it.
            AssertFileDoesNotExist(directory, null);

            // An empty or missing --inline-scripts value keeps the default behaviour; any other
            // value must match an enum name ignoring case, otherwise the command fails and lists
            // the valid names.
            if (!string.IsNullOrWhiteSpace(inlineScriptHandlingString) && !Enum.TryParse(inlineScriptHandlingString, ignoreCase: true, out inlineScriptHandling))
                throw new ControlledFailureException("The option for --inline-scripts is not valid. " + InlineScriptHandlingOptionsHelp);

            // The same password must later be given to import, because it derives the encryption
            // used for sensitive values in every exported file.
            var encryption = StoredMasterKeyEncryption.FromPassword(password, true);

            // These serializer settings carry the encryption, so anything written with them has
            // its sensitive values encrypted with the password above.
            var jsonSettings = JsonSettings.ForExportedFiles(encryption, convertersRegistry);

            var config = BuildExporterConfiguration(encryption, jsonSettings);

            systemLog.Info($"Using the following export configuration:{Environment.NewLine}{config}");

            var fileSystem = octopusFileSystem.Value;
            // Export refuses to start unless at least 2 MB (2 * 1024 * 1024 bytes) is free on the
            // disk holding the target directory, checked before the store is opened.
            fileSystem.EnsureDiskHasEnoughFreeSpace(directory, 2 * 1024 * 1024L);

            var store = storageEngine.Value;
            // The store and step packages are initialized only after all argument and disk checks,
            // so bad input fails before any storage work starts.
            await storeInitializer.Value.Initialize(cancellationToken);
            await stepPackageInitializer.Initialize(cancellationToken);

            // The usage event scope wraps the whole export, so it stays open until the export
            // finishes or throws.
            using (analyticsService.Value.PostCommandUsageEvent(nameof(ExportCommand), cancellationToken))
            {
                new ExportController(config, store, attachmentStore.Value, fileSystem, clock, octopusPaths.Value, eventStore.Value, systemLog).Export();
            }
        }

        /// <summary>
        /// Virtual so a derived command can alter the configuration; it reads the option fields, so
        /// it must run after they are parsed and validated.
        /// </summary>
        protected virtual ExporterConfiguration BuildExporterConfiguration(StoredMasterKeyEncryption encryption, Newtonsoft.Json.JsonSerializerSettings jsonSettings)
        {
            return new(directory, encryption, jsonSettings, includeTaskLogs, cleanDirectory, inlineScriptHandling);
        }
    }
}
