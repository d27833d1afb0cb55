/*
 * Sets up the stored artifact settings when the relational store is initialized. One transaction
 * loads the singleton record, inserts it if it is missing, and writes a path: it fills in
 * "Artifacts" when the directory is blank, or stores the home-relative form of an existing
 * directory. The commit comes only after these steps.
 */
using Nevermore;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Util;

namespace Octopus.Core.Initialization.BuiltIn
{
    public class ArtifactStorageInitializer : IInitializeRelationalStore
    {
        private readonly IHomeDirectoryPathConverter homePathConverter;

        public ArtifactStorageInitializer(IHomeDirectoryPathConverter homePathConverter)
        {
            this.homePathConverter = homePathConverter;
        }
        
        public void Initialize(IRelationalStore store)
        {
            // An exception in EnsureConfig skips Commit, so nothing from this run is saved.
            using (var transaction = store.BeginTransaction(RetriableOperation.Insert | RetriableOperation.Select, "ArtifactStorageInitializer"))
            {
                EnsureConfig(transaction);
                transaction.Commit();
            }
        }

        private void EnsureConfig(IRelationalTransaction transaction)
        {
            var config = transaction.Load<ArtifactStorageConfiguration>(ArtifactStorageConfiguration.SingletonId);
            if (config == null)
            {
                config = new ArtifactStorageConfiguration();
                // A new record is inserted first, so the Update calls below act on a row that
                // exists.
                transaction.Insert(config, ArtifactStorageConfiguration.SingletonId);
            }

            // A blank directory gets the default and returns at once, without the home-relative
            // step.
            if (string.IsNullOrWhiteSpace(config.ArtifactsDirectory))
            {
                config.ArtifactsDirectory = "Artifacts";
                transaction.Update(config);
                return;
            }

            var processed = homePathConverter.MakeRelativeToHome(config.ArtifactsDirectory);
            // No write when conversion leaves the path unchanged, so later runs do not update the
            // record again.
            if (processed == config.ArtifactsDirectory)
            {
                return;
            }
            
            config.ArtifactsDirectory = processed;
            transaction.Update(config);
        }
    }
}
