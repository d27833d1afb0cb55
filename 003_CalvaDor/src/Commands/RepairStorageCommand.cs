/*
 * Repairs an embedded RavenDB store offline in a fixed order. It first rejects any other storage
 * mode. It then runs esentutl recovery on the storage folder, where a failure aborts the command,
 * and defragments the Data file, where a failure only warns. Next it opens an embedded document
 * store with the encryption key, listeners and id conventions, and deletes and recreates every
 * index. Finally it waits for the tasks index and marks queued or cancelling tasks as timed out.
 * Each step depends on the previous one having finished against the same storage path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Octopus.Platform.Deployment.Configuration;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Model;
using Octopus.Platform.Util;
using CalvaDor.Storage;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Security;
using Octopus.Shared.Security.MasterKey;
using Octopus.Shared.Startup;
using Raven.Client;
using Raven.Client.Embedded;
using Raven.Client.Indexes;
using Raven.Client.Linq;
using Raven.Client.Listeners;
using Raven.Client.UniqueConstraints;
using Raven.Database.Server;
using Raven.Imports.Newtonsoft.Json.Converters;

namespace CalvaDor.Commands
{
    public class RepairStorageCommand : AbstractStandardCommand
    {
        private readonly Lazy<ICalvaDorStorageConfiguration> storageConfiguration;
        private readonly Lazy<IMasterKeyConfiguration> masterKeyConfiguration;
        private readonly ILog log;

        public RepairStorageCommand(IApplicationInstanceSelector instanceSelector, Lazy<ICalvaDorStorageConfiguration> storageConfiguration, Lazy<IMasterKeyConfiguration> masterKeyConfiguration, ILog log) : base(instanceSelector)
        {
            this.storageConfiguration = storageConfiguration;
            this.masterKeyConfiguration = masterKeyConfiguration;
            this.log = log;
        }

        protected override void Start()
        {
            base.Start();

            // Checked before anything touches disk, so a non-embedded configuration ends the
            // command with an ArgumentException.
            if (storageConfiguration.Value.StorageMode != StorageMode.Embedded)
            {
                throw new ArgumentException("Repair can only be performed on an embedded RavenDB instance");
            }

            // Relative configured paths become a full directory that is used for both esentutl and
            // RavenDB.
            var storagePath = PathHelper.ResolveRelativeDirectoryPath(storageConfiguration.Value.EmbeddedDatabaseStoragePath);

            var runner = new CommandLineRunner();

            log.InfoFormat("Repairing the CalvaDor storage at {0}.", storagePath);

            log.Info("Recovering the ESENT database...");
            string serverPath = storagePath;
            string dataPath = Path.Combine(storagePath, "Data");
            string logsPath = Path.Combine(storagePath, "logs");
            string systemPath = Path.Combine(storagePath, "system");
            // /r RVN replays the ESENT logs with base name RVN, while /d, /l and /s give the
            // database, logs and system folders. Each path is quoted so spaces stay inside one
            // argument, for example /d"C:\Store".
            string arguments = $"/r RVN /d\"{serverPath}\" /l\"{logsPath}\" /s\"{systemPath}\"";
            var recoveryInvocation = new CommandLineInvocation("esentutl", arguments);
            // Recovery must succeed before defragmenting or opening the store, so a false result
            // stops the command here.
            if (!runner.Execute(new[] {recoveryInvocation}, log))
                throw new ArgumentException("ESENT recovery failed");

            log.Info("Defragmenting the ESENT database...");
            // For a storage path of C:\Store this yields /d "C:\Store\Data".
            var defragArguments = string.Format("/d \"{0}\"", dataPath);
            var defragInvocation = new CommandLineInvocation("esentutl", defragArguments);
            // Unlike recovery, a failed defrag only logs a warning and the repair continues.
            if (!runner.Execute(new[] {defragInvocation}, log))
            {
                log.Warn("ESENT defragmentation failed");
            }

            log.Info("Deleting RavenDB indexes...");

            // Disposing the store after the task fix-up shuts down the embedded database and its
            // HTTP listener.
            using (var documentStore = CreateDocumentStore(storagePath))
            {
                CreateIndexes(documentStore);

                // The fix-up queries TasksIndex, so it first waits up to five minutes for that
                // index to exist.
                WaitForTasksIndexToBeCreated(documentStore);
                MarkAnyCancellingTasksAsTimedOut(documentStore);
                Thread.Sleep(5000);
            }

            log.Info("Database repair is complete.");
        }

        EmbeddableDocumentStore CreateDocumentStore(string baseStoragePath)
        {
            log.Verbose("Initializing the RavenDB document store");
            var store = new EmbeddableDocumentStore();
            // Local callers need no authorization, anonymous access is refused, no auto-indexes
            // are created for ad hoc queries, and pages hold up to 10240 results.
            store.Configuration.AllowLocalAccessWithoutAuthorization = true;
            store.Configuration.AnonymousUserAccessMode = AnonymousUserAccessMode.None;
            store.Configuration.CreateAutoIndexesForAdHocQueriesIfNeeded = false;
            store.Configuration.MaxPageSize = 10240;
            var pluginsDirectory = PathHelper.ResolveRelativeDirectoryPath(".\\Plugins");
            store.Configuration.PluginsDirectory = pluginsDirectory;
            store.Configuration.Port = storageConfiguration.Value.EmbeddedDatabaseListenPort;
            store.Configuration.RunInMemory = false;
            // The license is stored as base64 and decoded to UTF-8 text before it is set.
            store.Configuration.Settings["Raven/License"] = Encoding.UTF8.GetString(Convert.FromBase64String(RavenDbLicense.LicenseJson));
            store.Configuration.Settings["Raven/ActiveBundles"] = "Encryption; UniqueConstraints";
            store.Configuration.Settings["Raven/Encryption/Algorithm"] = MasterKeyEncryption.AlgorithmType.AssemblyQualifiedName;
            // The Encryption bundle is keyed with the base64 master key, so documents written
            // under a different key cannot be decrypted.
            store.Configuration.Settings["Raven/Encryption/Key"] = Convert.ToBase64String(masterKeyConfiguration.Value.MasterKey);
            store.UseEmbeddedHttpServer = true;
            // This is the same folder that esentutl has just recovered.
            store.DataDirectory = baseStoragePath;

            log.Trace("Configuring RavenDB conventions");
            // Ids use '-' instead of RavenDB's default '/', for example Projects-1.
            store.Conventions.IdentityPartsSeparator = "-";
            store.Conventions.DefaultQueryingConsistency = Raven.Client.Document.ConsistencyOptions.None;
            store.Conventions.CustomizeJsonSerializer = serializer => serializer.Converters.Add(new VersionConverter());
            store.Conventions.MaxNumberOfRequestsPerSession = 30;
            // This HiLo generator reserves ids in blocks of 32, and every key request from this
            // store shares it.
            var generator = new Raven.Client.Document.MultiDatabaseHiLoGenerator(32);
            // DeploymentEnvironment ids are rewritten after generation, so
            // DeploymentEnvironments-1 becomes Environments-1 and all other entities keep the
            // generated id.
            store.Conventions.DocumentKeyGenerator = (dbName, databaseCommands, entity) =>
            {
                var id = generator.GenerateDocumentKey(dbName, databaseCommands, store.Conventions, entity);
                if (entity is Octopus.Platform.Documents.Model.Environments.DeploymentEnvironment)
                {
                    return id.Replace("DeploymentEnvironment", "Environment");
                }

                return id;
            };

            log.Trace("Registering RavenDB listeners");
            // One listener instance is registered under both interfaces, so the store and
            // conversion hooks act on the same object.
            var metadataListener = new Storage.OctopusMetadataListener();
            store.RegisterListener(new Storage.JsonCapturer.Listener());
            store.RegisterListener(new UniqueConstraintsStoreListener());
            store.RegisterListener((IDocumentStoreListener)metadataListener);
            store.RegisterListener((IDocumentConversionListener)metadataListener);

            log.Trace("Initializing the store");
            try
            {
                store.Initialize();
                log.Trace("The RavenDB document store has been initialized");

                return store;
            }
            catch (HttpListenerException ex)
            {
                // SuggestSolution may turn a listener failure on the configured port into an
                // explanatory message. If it returns null, the original exception is rethrown
                // unchanged.
                var message = ex.SuggestSolution(new[] { new Uri($"http://localhost:{storageConfiguration.Value.EmbeddedDatabaseListenPort}") });
                if (message == null) throw;

                throw new Exception(message, ex);
            }
        }

        private void CreateIndexes(EmbeddableDocumentStore store)
        {
            store.Initialize();

            var numberOfDeletedIndexes = 0;
            // Each existing index is deleted and counted, so 12 existing indexes log "12 indexes
            // deleted".
            foreach (var index in store.DocumentDatabase.IndexStorage.Indexes)
            {
                numberOfDeletedIndexes++;
                store.DocumentDatabase.DeleteIndex(index);
            }

            log.InfoFormat("{0} indexes deleted", numberOfDeletedIndexes);

            log.Info("Recreating RavenDB indexes...");
            // Recreates every index definition declared in the assembly that contains
            // MachinesIndex.
            IndexCreation.CreateIndexes(typeof(MachinesIndex).Assembly, store);
        }

        private void WaitForTasksIndexToBeCreated(EmbeddableDocumentStore store)
        {
            var timer = Stopwatch.StartNew();
            var found = false;
            // Polls once a second for up to five minutes. On timeout it returns without error, and
            // the task fix-up runs anyway.
            while (!found && timer.Elapsed < TimeSpan.FromMinutes(5))
            {
                // Takes the name from a new TasksIndex instance, so the lookup uses the same name
                // that index creation registers.
                var index = store.DocumentDatabase.IndexStorage.GetIndexInstance(new TasksIndex().IndexName);
                if (index != null)
                {
                    found = true;
                }
                else
                {
                    log.Info("Tasks index has not yet been created, waiting...");
                    Thread.Sleep(1000);
                }
            }
        }

        private void MarkAnyCancellingTasksAsTimedOut(EmbeddableDocumentStore store)
        {
            log.Info("Checking whether any active tasks have timed out...");
            using (var session = store.SafeOpenSession())
            {
                // Fetches tasks in the three active states, but executing tasks are loaded and
                // then left unchanged.
                var tasks = session.Query<ServerTask, TasksIndex>()
                    .WaitForAges()
                    .Where(s => s.State == TaskState.Queued || s.State == TaskState.Cancelling || s.State == TaskState.Executing)
                    .FetchAllUnsynchronized();

                foreach (var task in tasks)
                {
                    // Only queued and cancelling tasks move to TimedOut, while executing tasks
                    // keep their state.
                    if (task.State == TaskState.Cancelling || task.State == TaskState.Queued)
                    {
                        log.InfoFormat("Task {0} is currently cancelling; it will be marked as having timed out", task.Id);
                        // An existing error message is kept, and the explanation is written only
                        // when the message is empty or whitespace.
                        if (string.IsNullOrWhiteSpace(task.ErrorMessage))
                        {
                            task.ErrorMessage = "This task was either queued or cancelling when an Octopus database repair was run, so the task has been marked as timed out.";
                        }
                        task.State = TaskState.TimedOut;
                    }
                }
                // A single SaveChanges persists every changed task together, and it still runs
                // when nothing matched.
                session.SaveChanges();
            }
        }
    }
}
