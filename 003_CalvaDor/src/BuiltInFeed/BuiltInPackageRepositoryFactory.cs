using System;
using System.IO;
using System.Threading;
using NuGet;
using NuGet.Lucene;
using Octopus.Platform.Deployment.BuiltInFeed;
using Octopus.Platform.Deployment.Configuration;
using Octopus.Platform.Diagnostics;

namespace CalvaDor.BuiltInFeed
{
    public class BuiltInPackageRepositoryFactory : IBuiltInPackageRepositoryFactory, IDisposable
    {
        public const string BuiltInFeedLocation = "octopus://";

        readonly LuceneRepositoryConfigurator luceneRepositoryConfigurator;
        readonly ILog log = Log.Octopus();

        public BuiltInPackageRepositoryFactory(IHomeConfiguration configuration)
        {
            var feedPath = Path.Combine(configuration.ApplicationSpecificHomeDirectory, "Repository");
            var repositoryPath = Path.Combine(feedPath, "Packages");
            var luceneIndexPath = Path.Combine(feedPath, "Index");

            luceneRepositoryConfigurator = new LuceneRepositoryConfigurator
            {
                LuceneIndexPath = luceneIndexPath,
                PackagePath = repositoryPath
            };

            log.Verbose("Initializing built-in package repository...");
            luceneRepositoryConfigurator.Initialize();

            log.Verbose("Kicking off repository folder index synchronization...");

            // The cast to the concrete type is needed to reach its Indexer, and it throws
            // InvalidCastException if the configurator returns another implementation.
            var luceneReporisotory = (LucenePackageRepository)luceneRepositoryConfigurator.Repository;
            // The sync is not awaited, so construction returns while indexing continues, and
            // failures surface only through the continuation's log.
            luceneReporisotory.Indexer
                .SynchronizeIndexWithFileSystem(CancellationToken.None)
                .ContinueWith(t =>
                {
                    if (t.IsFaulted && t.Exception != null)
                    {
                        // Returning true marks every inner exception as handled, so the faulted
                        // task's exception is observed. The whole aggregate is logged once per
                        // inner exception.
                        t.Exception.Handle(ex =>
                        {
                            log.Error(t.Exception, "Could not synchronize repository folder");
                            return true;
                        });
                    }
                    else
                    {
                        log.Verbose("Repository folder synchronization complete");
                    }
                });
        }

        public void Dispose()
        {
            luceneRepositoryConfigurator.Dispose();
        }

        public bool IsBuiltInSource(string packageSource)
        {
            return packageSource == BuiltInFeedLocation;
        }

        public IPackageRepository CreateRepository()
        {
            return luceneRepositoryConfigurator.Repository;
        }

        public ILucenePackageRepository GetLucenePackageRepository()
        {
            return luceneRepositoryConfigurator.Repository;
        }
    }
}
