/*
 * Keeps the artifacts directory in a singleton configuration document and hands it out as an
 * absolute path, though it is stored relative to the home directory. Reads go through a
 * per-instance cache, filled on first use by loading the document in a short transaction. Writes
 * load the same document, store the home-relative form, commit, and then overwrite the cache with
 * the absolute form. Only this instance's own reads and writes fill the cache, so a change
 * committed through another instance stays unseen here while the cache holds a value.
 */
using Nevermore;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Artifacts
{
    public interface IArtifactStorageConfigurationStore
    {
        string GetArtifactsDirectory();
        string SetArtifactsDirectory(string path);
    }

    public class ArtifactStorageConfigurationStore : ConfigurationDocumentStore<ArtifactStorageConfiguration>, IArtifactStorageConfigurationStore
    {
        readonly IRawRelationalStore store;
        private readonly IHomeDirectoryPathConverter homePathConverter;
        /// <summary>
        /// Cached absolute path; null until the first successful read or write, after which
        /// GetArtifactsDirectory returns it without touching the database.
        /// </summary>
        string artifactsDirectory;

        public ArtifactStorageConfigurationStore(IRawRelationalStore store, IConfigurationStore configurationStore, IHomeDirectoryPathConverter homePathConverter)
            :base(configurationStore)
        {
            this.store = store;
            this.homePathConverter = homePathConverter;
        }

        public override string Id => ArtifactStorageConfiguration.SingletonId;

        public string GetArtifactsDirectory()
        {
            return artifactsDirectory ?? (artifactsDirectory = LoadDirectory());
        }

        public string SetArtifactsDirectory(string path)
        {
            using (var transaction = store.BeginTransaction("ArtifactStorageConfigurationStore"))
            {
                var config = transaction.Load<ArtifactStorageConfiguration>(ArtifactStorageConfiguration.SingletonId);
                // Only the home-relative form is persisted, so the value returned below is rebuilt
                // from what was stored rather than echoing the caller's path.
                config.ArtifactsDirectory = homePathConverter.MakeRelativeToHome(path);
                transaction.Update(config);
                transaction.Commit();
                // Returns the absolute path and refreshes this instance's cache.
                return artifactsDirectory = homePathConverter.MakeAbsolute(config.ArtifactsDirectory);
            }
        }

        string LoadDirectory()
        {
            return homePathConverter.MakeAbsolute(LoadConfig().ArtifactsDirectory);
        }

        ArtifactStorageConfiguration LoadConfig()
        {
            // This transaction is only read from and is disposed without a commit.
            using (var transaction = store.BeginTransaction("ArtifactStorageConfigurationStore"))
            {
                return transaction.Load<ArtifactStorageConfiguration>(ArtifactStorageConfiguration.SingletonId);
            }
        }
    }
}
