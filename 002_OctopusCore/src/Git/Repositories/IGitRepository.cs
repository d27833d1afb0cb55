using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence.Git;
using Octopus.Git.Repositories;
using Octopus.Git.Repositories.References;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git.Repositories;

/// <summary>
/// Disposable; release it when done with it.
/// </summary>
public interface IGitRepository : IDisposable
{
    Uri Uri { get; }

    /// <summary>
    /// Call this after remote refs change so later listings are not stale.
    /// </summary>
    Task InvalidateReferences(CancellationToken cancellationToken);

    Task<GitRef[]> ListReferences(CancellationToken cancellationToken);

    Task<GitBranch[]> ListBranches(CancellationToken cancellationToken);

    /// <summary>
    /// Resolves the specified branch, returning <c>null</c> if it does not exist.
    /// </summary>
    /// <param name="branchName">The branch name.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The branch or <c>null</c> if it does not exist.</returns>
    Task<GitBranch?> GetBranch(string branchName, CancellationToken cancellationToken);

    Task<GitTag[]> ListTags(CancellationToken cancellationToken);

    /// <summary>
    /// Like GetBranch, a missing tag comes back as null.
    /// </summary>
    Task<GitTag?> GetTag(string tagName, CancellationToken cancellationToken);

    /// <summary>
    /// Resolves the specified branch or tag, but only upon an exact match. Will throw if the reference does not exist.
    /// </summary>
    /// <param name="refName">Branch or tag name (no glob patterns). The name can be in short (i.e. "main") or fully qualified (i.e. "refs/heads/main") form.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The GitRef of the branch or tag, whose identifier is either its name or SHA, depending on whether the GitRef is symbolic or otherwise.</returns>
    Task<GitNamedRef> GetExactNamedRef(string refName, CancellationToken cancellationToken);

    /// <summary>
    /// Resolves any references to a branch or tag, including the named ref (e.g. 'master', 'v1.0', 'refs/heads/my-feature') or
    /// sha of a tip of a branch or tag ('638ff6dc3d8aeb0e8fb2d3ab8c6fcb6e7087d89e')
    /// </summary>
    /// <param name="refName">Branch or tag name. The name can be in short (i.e. "main") or fully qualified (i.e. "refs/heads/main") form.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A GitRef with the name and sha of the tip commit of the branch or tag</returns>
    Task<GitNamedRef> SearchNamedGitRefOrNull(string refName, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike ResolveGitRefOrNull, this variant's name gives no sign that null is returned.
    /// </summary>
    Task<GitRepositoryReference> ResolveGitRef(string gitRefName, CancellationToken cancellationToken);

    /// <summary>
    /// Gets a commit and a repository reader to read files anchored to the tip of the specified git ref.
    /// </summary>
    /// <param name="gitRef">The git ref.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The commit and reader.</returns>
    Task<(GitRef gitRef, GitCommit commit, IReadOnlyFileSystem fileSystem)> GetCommitReader(GitRef gitRef, CancellationToken cancellationToken);

    /// <summary>
    /// Gets the commit at the tip of the given ref.
    /// </summary>
    Task<GitCommit> GetTipOfRef(GitRef gitRef, CancellationToken cancellationToken);

    Task<GitRepositoryReference> ResolveGitRefOrNull(string gitRefName, CancellationToken cancellationToken);

    /// <summary>
    /// Points to the local clone directory on disk.
    /// </summary>
    DirectoryInfo GetClonePath();

    /// <summary>
    /// Creates a new branch with the specified name using the specified base GitRef.
    /// </summary>
    /// <remarks>Upon success, <see cref="ListBranches" /> will include the newly created branch.</remarks>
    /// <param name="newBranchName">The name of the new branch to create.</param>
    /// <param name="baseGitRef">The base GitRef used to create the new branch.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>GitBranch representing the new branch.</returns>
    Task<GitBranch> CreateBranch(string newBranchName, GitRef baseGitRef, CancellationToken cancellationToken);

    /// <summary>
    /// Fails if the remote cannot be reached with the current settings.
    /// </summary>
    Task EnsureCanConnectToRemote(CancellationToken cancellationToken);

    /// <summary>
    /// Commits the specified file changes to the specified starting commit and branch.
    /// </summary>
    /// <param name="startingCommit">The commit used as the parent of the new commit.</param>
    /// <param name="gitBranch">The branch to which the commit belongs.</param>
    /// <param name="changeSets">The list of files to add/modify/delete.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The new commit.</returns>
    Task<GitCommit> CommitChangeSets(GitCommit startingCommit,
        GitBranch gitBranch,
        GitChangeSet[] changeSets,
        CancellationToken cancellationToken);

    /// <summary>
    /// Determines if a commit is reachable from a ref.
    /// </summary>
    /// <param name="gitCommit">The commit.</param>
    /// <param name="gitRef">The ref.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>True if reachable, otherwise false.</returns>
    Task<bool> IsCommitReachableFromReference(GitCommit gitCommit, GitRef gitRef, CancellationToken cancellationToken);

    /// <summary>
    /// Calculates the file paths changed between two commits.
    /// </summary>
    /// <param name="from">The first commit. This could also be a ref.</param>
    /// <param name="to">The second commit. This could also be a ref.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The file paths.</returns>
    Task<IEnumerable<string>> GetFilePathsChangedBetween(GitRepositoryReference from, GitRepositoryReference to, CancellationToken cancellationToken);

    /// <summary>
    /// This method exists to provide an explicit step in the process allowing server to clone a new repository.
    /// It is not necessary for instance to call this function explicitly as any GetXXX or WriteXXX call will ensure
    /// that the repository is cloned.
    /// </summary>
    Task CloneRepository(CancellationToken cancellationToken);

    /// <summary>
    /// Resolves the default branch for a repository.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The default branch.</returns>
    Task<GitBranch> GetDefaultBranch(CancellationToken cancellationToken);
}
