/*
 * Reads and writes the log directory held in the singleton ActivityLogStorageConfiguration
 * document. The stored path is kept relative to the home directory and converted to an absolute
 * path on the way out, and that absolute form is cached in logDirectory. GetLogDirectory loads it
 * through a short transaction on first use. SetLogDirectory overwrites the stored value in its own
 * transaction and then refreshes the cache.
 */
using Octopus.Core.Model.Logging;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Tasks
{
    public class ActivityLogConfigurationStore : ConfigurationDocumentStore<ActivityLogStorageConfiguration>, IActivityLogConfigurationStore
    {
        readonly IRawRelationalStore store;
        readonly IHomeDirectoryPathConverter homePathConverter;
        /// <summary>
        /// Absolute path cache, null until the first read or write; if the loaded value is itself
        /// null, every GetLogDirectory call loads again.
        /// </summary>
        string logDirectory;

        public ActivityLogConfigurationStore(IRawRelationalStore store, IConfigurationStore configurationStore, IHomeDirectoryPathConverter homePathConverter) : base(configurationStore)
        {
            this.store = store;
            this.homePathConverter = homePathConverter;
        }

        public override string Id => ActivityLogStorageConfiguration.SingletonId;

        /// <summary>
        /// Cached on first read; a change written directly to the store by another node is not
        /// picked up here; SetLogDirectory updates this cache.
        /// </summary>
        public string GetLogDirectory()
        {
            return logDirectory ?? (logDirectory = LoadDirectory());
        }

        public string SetLogDirectory(string path)
        {
            using (var transaction = store.BeginTransaction("ActivityLogConfigurationStore"))
            {
                var config = transaction.Load<ActivityLogStorageConfiguration>(ActivityLogStorageConfiguration.SingletonId);
                // Stored in home-relative form, and the returned value is converted back to
                // absolute from what was actually stored. The cache is assigned only after Commit
                // succeeds, so a failing update leaves the previous cached value in place.
                config.LogsDirectory = homePathConverter.MakeRelativeToHome(path);
                transaction.Update(config);
                transaction.Commit();
                return logDirectory = homePathConverter.MakeAbsolute(config.LogsDirectory);
            }
        }

        private string LoadDirectory()
        {
            return homePathConverter.MakeAbsolute(LoadConfig().LogsDirectory);
        }

        private ActivityLogStorageConfiguration LoadConfig()
        {
            using (var transaction = store.BeginTransaction("ActivityLogConfigurationStore"))
            {
                return transaction.Load<ActivityLogStorageConfiguration>(ActivityLogStorageConfiguration.SingletonId);
            }
        }
    }
}
