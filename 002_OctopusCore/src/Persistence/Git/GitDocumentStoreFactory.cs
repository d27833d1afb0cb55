/*
 * Builds the document store for one git path and ref. It begins or adopts a git transaction and
 * resolves a `GitDocumentStore` bound to it from the Autofac scope. It optionally elevates that
 * store to all permissions, then wraps it in slug, change-tracking and auditing decorators, in
 * that order, with auditing outermost.
 */
using Autofac;
using Octopus.Core.Model.Git;
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.Persistence.ChangeTracking.Git;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Git
{
    public class GitDocumentStoreFactory<TDocument, TKey> : IGitDocumentStoreFactory<TDocument, TKey>
        where TDocument : class, IId<TKey>
    {
        readonly ILifetimeScope lifetimeScope;
        readonly IGitTransactionFactory gitTransactionFactory;

        public GitDocumentStoreFactory(
            ILifetimeScope lifetimeScope,
            IGitTransactionFactory gitTransactionFactory)
        {
            this.lifetimeScope = lifetimeScope;
            this.gitTransactionFactory = gitTransactionFactory;
        }

        public IDocumentStore<TDocument, TKey> For(IPathWithGitRef pathWithGitRef, bool asUserWithAllPermissions = false)
        {
            // Adopting an existing transaction lets stores created for the same path and ref share
            // pending changes.
            var value = gitTransactionFactory.BeginOrAdoptExisting(pathWithGitRef);
            IDocumentStore<TDocument, TKey> gitDocumentStore = lifetimeScope.Resolve<GitDocumentStore<TDocument, TKey>>(TypedParameter.From(value));

            if (asUserWithAllPermissions)
            {
                // Elevation happens before decorating, so every decorator wraps the elevated
                // store.
                gitDocumentStore = gitDocumentStore.AsUserWithAllPermissions();
            }

            ApplyDecorator<SlugDocumentStoreDecorator<TDocument, TKey>>();
            ApplyDecorator<GitChangeTrackingDocumentStoreDecorator<TDocument, TKey>>();
            ApplyDecorator<AuditingDocumentStoreDecorator<TDocument, TKey>>();

            return gitDocumentStore;

            // Each call reassigns the captured variable, so the next decorator receives the
            // previous one as its inner store.
            void ApplyDecorator<TDecorator>() where TDecorator : IDocumentStore<TDocument, TKey> =>
                gitDocumentStore = lifetimeScope.Resolve<TDecorator>(TypedParameter.From(gitDocumentStore));
        }
    }
}
