/*
 * Creates one Git document transaction per path-and-ref key and caches it for the life of the
 * factory. BeginOrAdoptExisting returns the cached transaction when there is one. Otherwise it
 * builds a document context from the path type, has the transaction initializer open the
 * repository at the ref, and stores the result. It then resolves a unit of work and registers the
 * transaction with the lifetime tracker. Project paths take their Git settings from the project
 * document, while platform hub and project template paths share the settings of the single
 * platform hub connection document. Dispose only empties the cache.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Git;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Git.Transactions;
using Octopus.Core.Infrastructure.ResolutionTracking;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Git;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Git.Transactions
{
    public class GitTransactionFactory : IGitTransactionFactory, IDisposable
    {
        /// <summary>
        /// Fixed id of the one platform hub connection document. It is read for both platform hub
        /// and project template paths, and it also becomes the connection id of the platform hub
        /// context.
        /// </summary>
        const string PlatformHubConnectionDocumentId = "platformhubconnection";

        readonly Func<IUnitOfWork>            resolveUnitOfWork            = null!; 
        readonly IObjectLifetimeTracker       objectLifetimeTracker        = null!; 
        readonly IDocumentStore<Project, string>     projectDocumentStore         = null!; 
        readonly IGitTransactionInitializer   transactionInitializer       = null!; 
        readonly IReadOnlyDocumentStore<PlatformHubConnectionConfiguration,string>  platformHubConnectionConfigurationDocumentStore  = null!;

        /// <summary>
        /// Lookups use the key type's equality, so a path and ref equal to an earlier one adopt the
        /// earlier transaction instead of opening a second one.
        /// </summary>
        readonly Dictionary<IPathWithGitRef, IGitDocumentTransaction> cache = new();

        public GitTransactionFactory(Func<IUnitOfWork>            resolveUnitOfWork, 
                                     IObjectLifetimeTracker       objectLifetimeTracker, 
                                     IDocumentStore<Project, string>     projectDocumentStore, 
                                     IGitTransactionInitializer   transactionInitializer,
                                     IReadOnlyDocumentStore<PlatformHubConnectionConfiguration, string>  platformHubConnectionConfigurationDocumentStore)
        {
            this.resolveUnitOfWork                              = resolveUnitOfWork;
            this.objectLifetimeTracker                          = objectLifetimeTracker;
            this.projectDocumentStore                           = projectDocumentStore;
            this.transactionInitializer                         = transactionInitializer;
            this.platformHubConnectionConfigurationDocumentStore = platformHubConnectionConfigurationDocumentStore;
        }


        public IGitDocumentTransaction BeginOrAdoptExisting(IPathWithGitRef pathWithGitRef)
        {
            if (cache.TryGetValue(pathWithGitRef, out var transaction))
            {
                return transaction;
            }

            var gitDocumentContext = CreateGitDocumentContext(pathWithGitRef);
            // Blocks on the async initializer and passes no cancellation token, so the caller
            // waits until the repository is opened and the ref is resolved.
            transaction            = transactionInitializer.CreateTransaction(gitDocumentContext, pathWithGitRef.GitRef, CancellationToken.None).AsSync();
            // The transaction is cached before the unit of work and tracker calls, so it can still
            // be adopted if either of those calls throws.
            cache[pathWithGitRef]  = transaction;
            resolveUnitOfWork();
            objectLifetimeTracker.Track(transaction);
            return transaction;
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate or change it without touching the cache.
        /// </summary>
        public Dictionary<IPathWithGitRef, IGitDocumentTransaction> AllActiveTransactions()
        {
            return cache.ToDictionary(t => t.Key, 
                                      t => t.Value);
        }
        
        public void Dispose()
        {
            cache.Clear();
        }

        GitDocumentContext CreateGitDocumentContext(IPathWithGitRef pathWithGitRef)
        {
            if (pathWithGitRef is ProjectPathWithGitRef projectPathWithPersistenceSettings)
            {
                var project = projectDocumentStore.Get(projectPathWithPersistenceSettings.ProjectId.Value);
                // A project stored in the database has no Git context, so a project path that
                // points to one fails here.
                if (project.PersistenceSettings is not GitPersistenceSettings persistenceSettings)
                    throw new InvalidOperationException($"Project {project.Name} is not version controlled");
                return new ProjectGitDocumentContext(project.Id.ToProjectId(), project.SpaceId, persistenceSettings);
            }

            if (pathWithGitRef is PlatformHubPathWithGitRef)
            {
                // Reads with all permissions, using the stated reason, so callers need no view
                // access to the connection itself.
                var platformHubConnectionConfiguration = platformHubConnectionConfigurationDocumentStore.AsUserWithAllPermissions("View access to the actual Git connection is not required to view the entities stored in this connection.").Get(PlatformHubConnectionDocumentId);
                return new (PlatformHubConnectionDocumentId.ToPlatformHubConnectionId(),
                            platformHubConnectionConfiguration.PersistenceSettings);
            }

            if (pathWithGitRef is ProjectTemplatePathWithGitRef projectTemplatePathWithGitRef)
            {

                var platformHubConnectionConfiguration = platformHubConnectionConfigurationDocumentStore.AsUserWithAllPermissions("View access to the actual Git connection is not required to view the entities stored in this connection.").Get(PlatformHubConnectionDocumentId);
                return new ProjectTemplateGitDocumentContext(projectTemplatePathWithGitRef.ProjectTemplateSlug, platformHubConnectionConfiguration.PersistenceSettings);
            }

            // Any other path type is not supported and throws.
            throw new NotImplementedException();
        }
    }
}
