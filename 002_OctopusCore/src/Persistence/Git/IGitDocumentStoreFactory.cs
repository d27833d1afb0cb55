/*
 * Opens a document store for a path and Git ref, optionally as a user with all permissions.
 */
using Octopus.Core.Model.Git;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Git;

public interface IGitDocumentStoreFactory<TDocument, TKey> where TDocument : class, IId<TKey>
{
    IDocumentStore<TDocument, TKey> For(IPathWithGitRef pathWithGitRef, bool asUserWithAllPermissions = false);
}
