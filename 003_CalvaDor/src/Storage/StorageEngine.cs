/*
 * Creates and owns the single RavenDB document store. Depending on the configured storage mode, it
 * is either embedded over local files or connected to an external server. The store is built
 * lazily on first use of Store or Start; building it applies conventions, registers listeners,
 * initializes the store and creates the indexes. Stop disposes the store only if it was ever
 * built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Octopus.Platform.Deployment.Configuration;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Util;
using Octopus.Shared.Security.MasterKey;
using Raven.Client;
using Raven.Client.Document;
using Raven.Client.Embedded;
using Raven.Client.Indexes;
using Raven.Client.Listeners;
using Raven.Client.UniqueConstraints;
using Raven.Imports.Newtonsoft.Json;
using Raven.Imports.Newtonsoft.Json.Converters;
using Lucene.Net.Search;
using System.Net;
using Raven.Client.Connection;
using Octopus.Platform.Documents.Model.Environments;

namespace CalvaDor.Storage
{
    public class StorageEngine : IStorageEngine
    {
        readonly ILog log;
        readonly ICalvaDorStorageConfiguration octopusConfiguration;

        readonly Lazy<DocumentStoreBase> documentStore;

        public StorageEngine(ILog log, ICalvaDorStorageConfiguration octopusConfiguration)
        {
            this.log = log;
            this.octopusConfiguration = octopusConfiguration;
            // Lazy with a factory is thread-safe by default, so InitializeStore runs once even
            // under concurrent access; if it throws, that exception is cached and rethrown on
            // later accesses.
            documentStore = new Lazy<DocumentStoreBase>(InitializeStore);
        }

        public IDocumentStore Store
        {
            get { return documentStore.Value; }
        }

        public void Start()
        {
            // Reading Value forces InitializeStore to run, so setup failures surface at Start
            // rather than at first use.
            documentStore.Value.GetLastWrittenEtag();
        }

        public void Stop()
        {
            // Avoids creating a store only to dispose it.
            if (!documentStore.IsValueCreated)
                return;

            log.Info("Shutting down the RavenDB document store");
            try
            {
                // Networked stores need Dispose called otherwise the command executor is never shutdown
                documentStore.Value.Dispose();
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Error while shutting down the RavenDB document store");
            }
        }

        DocumentStoreBase InitializeStore()
        {
            DocumentStoreBase store;

            log.Verbose("Initializing the RavenDB document store");

            var embeddedDatabaseStoragePath = octopusConfiguration.EmbeddedDatabaseStoragePath;

            if (octopusConfiguration.StorageMode == StorageMode.Embedded)
            {
                embeddedDatabaseStoragePath = PathHelper.ResolveRelativeDirectoryPath(embeddedDatabaseStoragePath);
                log.TraceFormat("RavenDB will use an embedded document store, at the path: {0}", embeddedDatabaseStoragePath);

                var pluginsDirectory = PathHelper.ResolveRelativeDirectoryPath(@".\Plugins");
                log.Trace("Using RavenDB plugins directory: " + pluginsDirectory);

                var indexCacheDirectory = Path.Combine(embeddedDatabaseStoragePath, "CompiledIndexCache");

                log.Trace("Using RavenDB index cache directory: " + indexCacheDirectory);

                // Don't limit the number of clauses since we'd then need to bump the heap
                BooleanQuery.MaxClauseCount = int.MaxValue;

                var embeddableStore = new EmbeddableDocumentStore();
                embeddableStore.Configuration.AllowLocalAccessWithoutAuthorization = true;
                embeddableStore.Configuration.AnonymousUserAccessMode = Raven.Database.Server.AnonymousUserAccessMode.None;
                embeddableStore.Configuration.CreateAutoIndexesForAdHocQueriesIfNeeded = false;
                // Allows pages of up to 10 * 1024 = 10,240 documents per query.
                embeddableStore.Configuration.MaxPageSize = 10*1024;
                embeddableStore.Configuration.PluginsDirectory = pluginsDirectory;
                // The same port appears in the browse URL and in the bind-failure suggestion
                // below.
                embeddableStore.Configuration.Port = octopusConfiguration.EmbeddedDatabaseListenPort;
                embeddableStore.Configuration.RunInMemory = false;
                embeddableStore.Configuration.CompiledIndexCacheDirectory = indexCacheDirectory;

                embeddableStore.Configuration.Settings["Raven/License"] = Encoding.UTF8.GetString(Convert.FromBase64String(@"


"));
                // This enables the encryption bundle, which is then given the master-key algorithm
                // type and the configured master key, Base64-encoded, as its key.
                embeddableStore.Configuration.Settings["Raven/ActiveBundles"] = "Encryption; UniqueConstraints";
                embeddableStore.Configuration.Settings["Raven/Encryption/Algorithm"] = MasterKeyEncryption.AlgorithmType.AssemblyQualifiedName;
                embeddableStore.Configuration.Settings["Raven/Encryption/Key"] = Convert.ToBase64String(octopusConfiguration.MasterKey);

                // Serves the embedded database over HTTP on the configured port, which is why the
                // bind can fail with the HttpListenerException handled below.
                embeddableStore.UseEmbeddedHttpServer = true;
                embeddableStore.DataDirectory = embeddedDatabaseStoragePath;

                store = embeddableStore;
            }
            else
            {
                log.Trace("RavenDB will use an external document store");
                var document = new DocumentStore();
                // All connection details for an external server come from the connection string.
                document.ParseConnectionString(octopusConfiguration.ExternalDatabaseConnectionString);
                store = document;
            }
            
            log.Trace("Configuring RavenDB conventions");
            // Generated keys then take the form "Projects-1" rather than "projects/1", matching
            // the "-" prefix that MigrateAll uses.
            store.Conventions.IdentityPartsSeparator = "-";
            store.Conventions.DefaultQueryingConsistency = ConsistencyOptions.MonotonicRead;

            store.Conventions.CustomizeJsonSerializer = serializer =>
            {
                serializer.Converters.Add(new Raven.Imports.Newtonsoft.Json.Converters.VersionConverter());
                // Any existing IgnorableJsonEnumConverter is removed and a new one is inserted at
                // position 0. This leaves exactly one, and it is consulted before the other
                // converters for the types it handles.
                var ignorableEnumConverter = serializer.Converters.FirstOrDefault(c => c is IgnorableJsonEnumConverter);
                if (ignorableEnumConverter != null)
                    serializer.Converters.Remove(ignorableEnumConverter);
                serializer.Converters.Insert(0, new IgnorableJsonEnumConverter());
            };

            // RavenDB throws once a session exceeds 60 requests.
            store.Conventions.MaxNumberOfRequestsPerSession = 60;

            // When a new document is saved to RavenDB, it uses this function to determine the resulting ID and URL
            var generator = new MultiDatabaseHiLoGenerator(32);
            // Keys come from a HiLo generator that reserves 32 IDs per batch. For environments the
            // type name in the key is swapped, so a key such as "DeploymentEnvironments-1" becomes
            // "Environments-1".
            store.Conventions.DocumentKeyGenerator = (dbName, databaseCommands, entity) =>
            {
                var id = generator.GenerateDocumentKey(dbName, databaseCommands, store.Conventions, entity);
                if (entity is DeploymentEnvironment)
                    return id.Replace("DeploymentEnvironment", "Environment");
                return id;
            };

            log.Trace("Registering RavenDB listeners");
            var metaListener = new OctopusMetadataListener();
            store.RegisterListener(new JsonCapturer.Listener());
            store.RegisterListener(new UniqueConstraintsStoreListener());
            // The metadata listener implements both interfaces, so it is registered once per
            // interface; each cast selects the matching RegisterListener overload.
            store.RegisterListener((IDocumentStoreListener) metaListener);
            store.RegisterListener((IDocumentConversionListener) metaListener);

            log.Trace("Initializing the store");

            try
            {
                store.Initialize();

                var embeddedDocumentStore = (store as EmbeddableDocumentStore);
                if (embeddedDocumentStore != null)
                {
                    embeddedDocumentStore.SetStudioConfigToAllowSingleDb();
                }
            }
            catch (HttpListenerException ex)
            {
                // If a suggested solution is found for the listen URL, a failed HTTP bind is
                // rethrown with that suggestion as its message and the original as the inner
                // exception. Otherwise it is rethrown unchanged.
                var suggestedSolution = ex.SuggestSolution(new[] { new Uri("http://localhost:" + octopusConfiguration.EmbeddedDatabaseListenPort) });
                if (suggestedSolution != null) throw new Exception(suggestedSolution, ex);
                throw;
            }

            // This runs after Initialize because index creation needs a live store; every index
            // defined in the assembly containing MachinesIndex is created.
            IndexCreation.CreateIndexes(typeof (MachinesIndex).Assembly, store);

            log.Trace("The RavenDB document store has been initialized");

            if (store is EmbeddableDocumentStore)
            {
                log.Info("You can browse the RavenDB server at: http://" + octopusConfiguration.EmbeddedDatabaseListenHostname + ":" + octopusConfiguration.EmbeddedDatabaseListenPort + "/");
            }
            else
            {
                log.Info("Using an external RavenDB store at: " + store.Url);
            }

            return store;
        }
    }
}
