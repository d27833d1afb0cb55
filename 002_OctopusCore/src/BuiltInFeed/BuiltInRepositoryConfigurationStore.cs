/*
 * Persists the built-in feed's packages directory in a singleton configuration document, storing
 * it relative to the home directory and returning it as an absolute path. The first read loads the
 * document in a read-only transaction and caches the converted path on this instance. A write
 * stores the home-relative form, commits, and replaces the cache, so later reads here skip the
 * database.
 */
using Nevermore;
using Octopus.Core.Model.NuGet;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.BuiltInFeed
{
    public class BuiltInRepositoryConfigurationStore : ConfigurationDocumentStore<BuiltInRepositoryConfiguration>, IBuiltInRepositoryConfigurationStore
    {
        readonly IRawRelationalStore store;
        private readonly IHomeDirectoryPathConverter homePathConverter;
        /// <summary>
        /// Absolute path cache; null until GetPackagesDirectory or SetPackagesDirectory first
        /// assigns it.
        /// </summary>
        string packagesDirectory;

        public BuiltInRepositoryConfigurationStore(IRawRelationalStore store, IConfigurationStore configurationStore, IHomeDirectoryPathConverter homePathConverter)
            :base(configurationStore)
        {
            this.store = store;
            this.homePathConverter = homePathConverter;
        }

        public override string Id => BuiltInRepositoryConfiguration.SingletonId;

        public string GetPackagesDirectory()
        {
            return packagesDirectory ?? (packagesDirectory = LoadDirectory());
        }

        public string SetPackagesDirectory(string path)
        {
            using (var transaction = store.BeginTransaction("BuiltInRepositoryConfigurationStore"))
            {
                var config = transaction.Load<BuiltInRepositoryConfiguration>(BuiltInRepositoryConfiguration.SingletonId);
                // The path is converted to its home-relative form before it is saved and converted
                // back only for the return value.
                config.PackagesDirectory = homePathConverter.MakeRelativeToHome(path);
                transaction.Update(config);
                transaction.Commit();
                // Returns the absolute path and updates the cache to match.
                return packagesDirectory = homePathConverter.MakeAbsolute(config.PackagesDirectory);
            }
        }

        string LoadDirectory()
        {
            return homePathConverter.MakeAbsolute(LoadConfig().PackagesDirectory);
        }

        BuiltInRepositoryConfiguration LoadConfig()
        {
            // Used only to load the document; it is disposed without a commit.
            using (var transaction = store.BeginTransaction("BuiltInRepositoryConfigurationStore"))
            {
                return transaction.Load<BuiltInRepositoryConfiguration>(BuiltInRepositoryConfiguration.SingletonId);
            }
        }
    }
}
