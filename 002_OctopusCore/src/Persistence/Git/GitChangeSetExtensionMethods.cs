using System.Linq;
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
}
