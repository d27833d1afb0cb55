/*
 * Runs a migration from a legacy backup file into the current store. The constructor registers
 * command-line options whose callbacks fill the mutable fields. Start then checks the file and
 * master key, decodes the key into one encryption object shared by the JSON settings and the
 * backup reader, and folds the option fields into a single importer configuration. It then
 * initializes the store and hands the backup to an import controller. The importers and clock are
 * injected directly; every other collaborator is held as Lazy and only resolved inside Start,
 * after the argument checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Nevermore;
using Newtonsoft.Json;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Migrator.DocumentImporters;
using Octopus.Migrator.ExportProcess;
using Octopus.Migrator.ImportProcess;
using Octopus.Migrator.ImportProcess.SourceProviders;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Startup;
using Octopus.Time;

namespace Octopus.Migrator.Commands
{
    public class MigrateCommand : AbstractStandardCommand
    {
        readonly Lazy<IStoreInitializer> storeInitializer;
        readonly Lazy<IRelationalStoreFactory> storageEngine;
        readonly Lazy<IAttachmentStore> attachmentStore;
        readonly IEnumerable<IImporter> importers;
        readonly IClock clock;
        string file;
        string masterKey;
        DateTimeOffset oldest;
        bool isDryRun;
        bool isNoLogs;
        bool isOnlyLogs;
        readonly Lazy<ILoggingConfiguration> loggingConfiguration;
        /// <summary>
        /// Defaults to Overwrite, and --nooverwrite switches it to Skip; SpaceImportFilesCommand
        /// uses the opposite default.
        /// </summary>
        ExistingDocumentAction existingDocumentAction = ExistingDocumentAction.Overwrite;

        public MigrateCommand(Lazy<ILoggingConfiguration> loggingConfiguration, Lazy<IStoreInitializer> storeInitializer, Lazy<IRelationalStoreFactory> storageEngine, Lazy<IAttachmentStore> attachmentStore, IApplicationInstanceSelector instanceSelector, IEnumerable<IImporter> importers, IClock clock) : base(instanceSelector)
        {
            this.loggingConfiguration = loggingConfiguration;
            this.storeInitializer = storeInitializer;
            this.storageEngine = storageEngine;
            this.attachmentStore = attachmentStore;
            this.importers = importers;
            this.clock = clock;

            // Stored as a full path, so a relative argument is resolved against the current
            // working directory when the options are parsed.
            Options.Add("file=", "Octopus 2.6 (.octobak) file", s => file = Path.GetFullPath(s));
            Options.Add("master-key=", "Master key used to decrypt the file", s => masterKey = s);
            Options.Add("dry-run", "Do not commit changes, just print what would have happened", s => isDryRun = true);
            Options.Add("maxage=", "Ignore historical data older than x days", s =>
            {
                if (int.TryParse(s, out var days))
                {
                    // The cutoff is one day further back than asked, in UTC: --maxage=30 gives now
                    // minus 31 days. If the option is never given, oldest keeps its default value,
                    // which equals DateTimeOffset.MinValue.
                    oldest = DateTimeOffset.UtcNow.AddDays(-days - 1);
                    Console.WriteLine("Limiting maximum age of history to ~" + days + " days, i.e. " +  oldest);
                }
                else
                {
                    // A non-integer value such as --maxage=all means no age limit, which is the
                    // same as leaving the option out.
                    oldest = DateTimeOffset.MinValue;
                    Console.WriteLine("No limit on maxage '" + s + "'");
                }
            });
            Options.Add("nologs", "Do not import the raw server log entries.", s => isNoLogs = true);
            Options.Add("onlylogs", "Only import the raw server log entries.", s => isOnlyLogs = true);
            Options.Add("nooverwrite", "If a document with the same name already exists, it will be overwritten by default. Use --nooverwrite to force it to skip.", s => existingDocumentAction = ExistingDocumentAction.Skip);
        }

        protected override void Start()
        {
            // The base start runs before the argument checks below, so it runs even when the
            // arguments are then rejected.
            base.Start();

            AssertNotNullOrWhitespace(file, "file");
            AssertNotNullOrWhitespace(masterKey, "master-key");
            AssertFileExists(file);

            // DecodeKey throws a ControlledFailureException for input that is not Base64 or not 16
            // bytes long, before any store work begins.
            var encryption = new StoredMasterKeyEncryption(DecodeKey(masterKey));
            var jsonSettings = JsonSettings.ForLegacyBackups(encryption);
            var source = new LegacyOctopusBackup(file, encryption, jsonSettings);
            // Building the configuration calls GetRawLogImportBehaviour, so conflicting log flags
            // fail here, before the store is initialized. The last argument is true unless
            // --nologs was given.
            var config = new ImporterConfiguration(importers, new ImportOrder(importers), GetImportCommitBehaviour(), existingDocumentAction, oldest, GetRawLogImportBehaviour(), !isNoLogs);

            // Runs only after all option checks and key decoding have succeeded, and before the
            // controller is created.
            storeInitializer.Value.Initialize();

            // Nothing is read from the legacy backup for this metadata, so the controller gets
            // fixed values: the string "Unknown", version 2.6.0 and the current clock time.
            var serverMetadata = new ServerMetadata("Unknown", new Version(2, 6, 0), clock.GetUtcTime());
            var controller = new ImportController(config, storageEngine.Value.RelationalStore, attachmentStore.Value, loggingConfiguration.Value, serverMetadata); ;
            controller.Import(source);
        }

        /// <summary>
        /// Migration has no guard against validation errors: a dry run rolls back, and anything
        /// else commits even when validation fails.
        /// </summary>
        private ImportCommitBehavior GetImportCommitBehaviour()
        {
            return isDryRun
                ? ImportCommitBehavior.Rollback
                : ImportCommitBehavior.CommitDespiteValidationErrors;
        }

        private RawLogImportBehaviour GetRawLogImportBehaviour()
        {
            // Giving both flags is an error. Otherwise each flag maps to its own enum value, and
            // giving neither returns Default.
            if (isNoLogs && isOnlyLogs)
            {
                throw new ControlledFailureException("Parameters `nologs` and `onlylogs` are mutually exclusive. Please only provide one.");
            }

            if (isNoLogs) return RawLogImportBehaviour.NoLogs;
            if (isOnlyLogs) return RawLogImportBehaviour.OnlyLogs;

            return RawLogImportBehaviour.Default;
        }

        /// <summary>
        /// Turns the Base64 master key into raw key bytes. Surrounding whitespace is trimmed first,
        /// and the FormatException message for a malformed string is appended to the error shown to
        /// the user. The key must decode to exactly 16 bytes, which is a 24-character Base64 string
        /// ending in "==".
        /// </summary>
        static byte[] DecodeKey(string masterKey)
        {
            if (string.IsNullOrWhiteSpace(masterKey))
                throw new ControlledFailureException("Please provide the Master Key for the backup");

            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(masterKey.Trim());
            }
            catch (FormatException ex)
            {
                throw new ControlledFailureException("The provided Master Key was not valid. " +
                                                     "Please ensure you have pasted your Master Key, and not an API key or certificate thumbprint. " +
                                                     "You can learn more about your master key here: http://help.example/SaveMyMasterKey. " + ex.Message);
            }

            if (bytes.Length != 16)
                throw new ControlledFailureException("The provided Master Key is the wrong length");

            return bytes;
        }
    }
}
