/*
 * Restores the server's data from a backup file. It first checks that the file exists and that the
 * master key matches it, and only then deletes the current data directories. A key supplied with
 * -k is saved to configuration before storage starts. The data is then imported, schema and
 * indexes are initialized, and any task that was queued or running in the backup is marked timed
 * out. All dependencies are Lazy, so nothing is resolved until Start or Stop reads a Value.
 */
using System;
using System.IO;
using Octopus.Platform.Deployment.Configuration;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Model;
using Octopus.Platform.Util;
using CalvaDor.Storage;
using CalvaDor.Storage.ImportExport;
using Octopus.Shared.Configuration;
using Octopus.Shared.Startup;
using Raven.Client;
using Raven.Client.Linq;

namespace CalvaDor.Commands
{
    public class RestoreCommand : AbstractStandardCommand
    {
        readonly Lazy<IStorageEngine> storageEngine;
        readonly Lazy<IStoreInitializer> storeInitializer;
        readonly Lazy<ICalvaDorStorageConfiguration> octopusConfiguration;
        readonly Lazy<ICommunicationsConfiguration> communicationsConfiguration;
        readonly Lazy<IImporter> importer;
        readonly Lazy<IOctopusFileSystem> fileSystem;
        readonly ILog log;

        /// <summary>
        /// These fields are filled by the option callbacks registered in the constructor, so they
        /// hold the command-line values by the time Start runs.
        /// </summary>
        string file = null;
        string keyBase64;
        bool useCurrentMasterKey = false;

        public RestoreCommand(
            Lazy<IStorageEngine> storageEngine,
            Lazy<IStoreInitializer> storeInitializer,
            Lazy<ICalvaDorStorageConfiguration> octopusConfiguration,
            Lazy<ICommunicationsConfiguration> communicationsConfiguration,
            Lazy<IImporter> importer,
            Lazy<IOctopusFileSystem> fileSystem,
            ILog log,
            IApplicationInstanceSelector selector)
            : base(selector)
        {
            this.storageEngine = storageEngine;
            this.storeInitializer = storeInitializer;
            this.octopusConfiguration = octopusConfiguration;
            this.communicationsConfiguration = communicationsConfiguration;
            this.importer = importer;
            this.fileSystem = fileSystem;
            this.log = log;

            Options.Add("f|file=", "The (.octobak) backup file to restore", f => file = f);
            Options.Add("k|master-key=", "The base-64 encoded Master Key from the Octopus installation that produced the backup", k => keyBase64 = k);
            // This is a switch that takes no value, and the callback ignores its argument. When it
            // is set, DecodeKey is never called, so any -k value is ignored.
            Options.Add("c|current-master-key", "Use the Master Key from the current Octopus installation", v => useCurrentMasterKey = true);
        }

        protected override void Start()
        {
            base.Start();

            log.Info("Restoring Octopus Deploy Server from backup");

            // Ensure that inputs are valid
            EnsureFileExists();
            // The key comes from either the current configuration or the decoded -k value. Either
            // way, it is verified against the backup file below.
            var masterKey = useCurrentMasterKey ? octopusConfiguration.Value.MasterKey : DecodeKey();
            // Validation runs before PurgeDataDirectories, so a wrong key or a missing file throws
            // while the existing data is still intact.
            ValidateMasterKey(masterKey);

            PurgeDataDirectories();

            if (!useCurrentMasterKey)
            {
                // If the user provided a Master Key, make sure it goes into the Raven config so we can read the data
                octopusConfiguration.Value.MasterKey = masterKey;
                octopusConfiguration.Value.Save();
            }

            // Storage must be running before ImportData, because the importer writes into the
            // started store.
            var store = StartStorage();
            ImportData();

            log.Info("Checking the schema version of the imported documents and recreating indexes");
            storeInitializer.Value.Initialize();

            // Runs after Initialize has recreated indexes, because CancelRunningTasks queries
            // through TasksIndex.
            CancelRunningTasks(store);

            log.Info("The restore process is complete");
        }

        void EnsureFileExists()
        {
            if (string.IsNullOrWhiteSpace(file))
            {
                throw new ArgumentException("Please specify a file to import with the -f parameter. E.g., -f myfile.octobak");
            }

            if (!fileSystem.Value.FileExists(file))
            {
                throw new FileNotFoundException("The import file does not exist", file);
            }
        }

        byte[] DecodeKey()
        {
            // An empty or whitespace-only value fails here instead of decoding to an empty array.
            if (string.IsNullOrWhiteSpace(keyBase64))
            {
                throw new ArgumentException("Please provide the Master Key for the backup; if the backup was produced with a 1.x version of Octopus, it must be restored by the same version.");
            }

            byte[] result;
            try
            {
                // Trim drops surrounding whitespace, such as a trailing newline from a paste. A
                // FormatException is rethrown as an ArgumentException carrying the original
                // message.
                result = Convert.FromBase64String(keyBase64.Trim());
            }
            catch (FormatException fe)
            {
                throw new ArgumentException("The provided Master Key was not valid. Please ensure you have pasted your Master Key, and not an API key or certificate thumbprint. You can learn more about your master key here: http://g.vendor.example/SaveMyMasterKey. " + fe.Message);
            }

            // Only 16-byte keys are accepted. For example, a 24-character base-64 string ending in
            // "==" decodes to exactly 16 bytes.
            if (result.Length != 16)
            {
                throw new ArgumentException("The provided Master Key is the wrong byte length");
            }

            return result;
        }

        void ValidateMasterKey(byte[] key)
        {
            // The error text depends on where the key came from. A failure with the current key
            // points to the backup coming from another server.
            var valid = importer.Value.VerifyKey(file, key);
            if (!valid)
            {
                var err = "The master key that you provided is not valid. ";
                if (useCurrentMasterKey)
                {
                    err += "This might be because the backup was created on a different Octopus Deploy server to this one. If you are attempting to restore a backup created on another machine, you need to enter the master key from that server.";
                }
                else
                {
                    err += "Please ensure you are using the correct master key from the source Octopus Deploy server. Note that the master key is not the CalvaDor thumbprint, nor your API key. You can learn more about your master key here: http://g.vendor.example/SaveMyMasterKey";
                }

                throw new ArgumentException(err);
            }
        }

        IDocumentStore StartStorage()
        {
            // Start must run before Store is read, because the returned store is used later by
            // CancelRunningTasks.
            storageEngine.Value.Start();
            return storageEngine.Value.Store;
        }

        void ImportData()
        {
            // Wait blocks the command until the import task completes. A failure inside the import
            // surfaces here wrapped in an AggregateException.
            importer.Value.Import(file).Wait();
        }

        void CancelRunningTasks(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                // Queued, Executing and Cancelling are the states treated as in flight at backup
                // time. Tasks in any other state are left as they are.
                var potentiallyRunningTasks = session.Query<ServerTask, TasksIndex>().WaitForAges().Where(t => t.State == TaskState.Queued || t.State == TaskState.Executing || t.State == TaskState.Cancelling).FetchAllUnsynchronized();

                foreach (var task in potentiallyRunningTasks)
                {
                    log.WarnFormat("Task {0} ({1}) was {2} when the backup was taken; the task will be marked as timed out", task.Name, task.Id, task.State);
                    // The old state is captured before it is overwritten, so the log line and the
                    // error message can both report it.
                    var state = task.State;
                    task.State = TaskState.TimedOut;
                    task.ErrorMessage = string.Format("The task was in the {0} state when restored from a backup.", state);
                }

                // One SaveChanges commits every task changed in the loop, because the session
                // tracks the entities it loaded.
                session.SaveChanges();
            }
        }

        void PurgeDataDirectories()
        {
            // Data directories are wiped so the import starts from empty storage and stale actor
            // state and messages are not carried over.
            var directoriesToPurge = new[] {
                octopusConfiguration.Value.EmbeddedDatabaseStoragePath,
                communicationsConfiguration.Value.ActorStateDirectory,
                communicationsConfiguration.Value.MessagesDirectory,
                octopusConfiguration.Value.ActivityLogDirectory,
            };

            foreach (var path in directoriesToPurge)
            {
                log.Info("Purging directory " + path);
                // The filter passed is the negation of ShouldKeepFile, so backup files and paths
                // under a package index are handled separately from everything else.
                fileSystem.Value.PurgeDirectory(path, f => !ShouldKeepFile(f), DeletionOptions.TryThreeTimes);
            }
        }

        static bool ShouldKeepFile(IFileInfo fileInfo)
        {
            // The extension check is case-insensitive, so "X.OCTOBAK" matches, but the
            // "PackageIndex" check is case-sensitive. Keeping .octobak files protects the file
            // being restored if it lives inside a purged directory.
            return fileInfo.Extension.EndsWith("octobak", StringComparison.InvariantCultureIgnoreCase) ||
                   fileInfo.FullPath.Contains("PackageIndex");
        }

        protected override void Stop()
        {
            base.Stop();
            // Shuts down the storage engine that StartStorage started, after the base stop.
            storageEngine.Value.Stop();
        }
    }
}
