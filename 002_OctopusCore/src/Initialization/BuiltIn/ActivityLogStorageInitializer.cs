/*
 * Sets up the stored activity-log settings when the relational store is initialized. One
 * transaction loads the singleton record, inserts it if it is missing, and writes a path: it fills
 * in "TaskLogs" when the directory is blank, or stores the home-relative form of an existing
 * directory. The commit comes only after these steps.
 */
using Nevermore;
using Octopus.Core.Model.Logging;
using Octopus.Core.Util;

namespace Octopus.Core.Initialization.BuiltIn
{
    public class ActivityLogStorageInitializer : IInitializeRelationalStore
    {
        private readonly IHomeDirectoryPathConverter homePathConverter;

        public ActivityLogStorageInitializer(IHomeDirectoryPathConverter homePathConverter)
        {
            this.homePathConverter = homePathConverter;
        }
        
        public void Initialize(IRelationalStore store)
        {
            // An exception in EnsureConfig skips Commit, so nothing from this run is saved.
            using (var transaction = store.BeginTransaction(RetriableOperation.Insert | RetriableOperation.Select, "ActivityLogStorageInitializer"))
            {
                EnsureConfig(transaction);
                transaction.Commit();
            }
        }

        private void EnsureConfig(IRelationalTransaction transaction)
        {
            var config = transaction.Load<ActivityLogStorageConfiguration>(ActivityLogStorageConfiguration.SingletonId);
            if (config == null)
            {
                config = new ActivityLogStorageConfiguration();
                // A new record is inserted first, so the Update calls below act on a row that
                // exists.
                transaction.Insert(config, ActivityLogStorageConfiguration.SingletonId);
            }

            // A blank directory gets the default and returns at once, without the home-relative
            // step.
            if (string.IsNullOrWhiteSpace(config.LogsDirectory))
            {
                config.LogsDirectory = "TaskLogs";
                transaction.Update(config);
                return;
            }

            var processed = homePathConverter.MakeRelativeToHome(config.LogsDirectory);
            // No write when conversion leaves the path unchanged, so later runs do not update the
            // record again.
            if (processed == config.LogsDirectory)
            {
                return;
            }
            
            config.LogsDirectory = processed;
            transaction.Update(config);
        }
    }
}
