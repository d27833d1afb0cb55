using System.Linq;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Git.Transactions;
using Octopus.Git.Repositories;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Persistence.Git;

public static class GitChangeSetExtensionMethods
{
    public static GitChangeSet ToGitChangeSet(this IVirtualFileSystemOperation operation, string description, bool authoredBySystem = false)
    {
        // Complete runs before GetChanges so the change set is read after the operation has
        // finished.
        operation.Complete();
        var changes = operation.GetChanges();
        return new GitChangeSet(
            changes.modified.Select(m => (m.Path, m.Data)).ToArray(),
            changes.removed,
            description,
            authoredBySystem
        );
    }

    /// <summary>
    /// The operation records paths relative to the project's base path (it reads through a
    /// file system scoped to it), so each written and removed path is joined to the base path here.
    /// </summary>
    public static GitChangeSet ToGitChangeSet(this IVirtualFileSystemOperation operation, GitBasePath? basePath, string description, bool authoredBySystem)
    {
        operation.Complete();
        var changes = operation.GetChanges();
        return new GitChangeSet(
            changes.modified.Select(m => (InBasePath(basePath, m.Path), m.Data)).ToArray(),
            changes.removed.Select(r => InBasePath(basePath, r)).ToArray(),
            description,
            authoredBySystem
        );
    }

    static string InBasePath(GitBasePath? basePath, string path) => basePath is null ? path : basePath.CombineGitPath(path);
}
