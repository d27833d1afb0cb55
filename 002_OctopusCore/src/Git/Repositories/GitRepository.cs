/*
 * Wraps a raw Git repository so callers never pass credentials themselves: the constructor
 * captures one credential, and almost every operation forwards to the inner repository with that
 * credential appended. The Uri, clone path and reference invalidation calls pass no credential at
 * all. Committing is the only operation with logic of its own, choosing who authors the commits
 * before handing the definitions to the inner repository. The wrapper owns the inner repository,
 * so disposing the wrapper disposes the inner one too.
 */
using Octopus.Core.Git.Authentication.Conversion;
using Octopus.Core.Git.Metadata;
using Octopus.Core.Model.Git;
using Octopus.Core.Persistence.Git;
using Octopus.Git.Credentials;
using Octopus.Git.Repositories;
using Octopus.Git.Repositories.References;
using CalvaDor.MessageContracts.Git;
using IGitRepositoryAccessSettings = Octopus.Core.Model.Git.IGitRepositoryAccessSettings;

namespace Octopus.Core.Git.Repositories;

public class GitRepository : IGitRepository
{
    private readonly IRawGitRepository inner;
    /// <summary>
    /// Fixed for the wrapper's lifetime. Every credentialed call on the inner repository receives
    /// this same instance, and its connection type also steers the commit author lookup.
    /// </summary>
    private readonly IRepositoryGitCredential credential;
    private readonly IGitAuthorProvider gitAuthorProvider;

    public GitRepository(
        IRawGitRepository inner,
        IRepositoryGitCredential credential,
        IGitAuthorProvider gitAuthorProvider)
    {
        this.inner = inner;
        this.credential = credential;
        this.gitAuthorProvider = gitAuthorProvider;
    }

    /// <summary>
    /// Disposes the wrapped repository, so the inner instance is unusable afterwards for anyone
    /// else holding it.
    /// </summary>
    public void Dispose()
    {
        inner.Dispose();
    }

    public Uri Uri => inner.Uri;

    public async Task InvalidateReferences(CancellationToken cancellationToken)
    {
        await inner.InvalidateReferences(cancellationToken);
    }

    public async Task<GitRef[]> ListReferences(CancellationToken cancellationToken)
    {
        return await inner.ListReferences(credential, cancellationToken);
    }

    public async Task<GitBranch[]> ListBranches(CancellationToken cancellationToken)
    {
        return await inner.ListBranches(credential, cancellationToken);
    }

    public async Task<GitBranch> GetBranch(string branchName, CancellationToken cancellationToken)
    {
        return await inner.GetBranch(branchName, credential, cancellationToken);
    }

    public async Task<GitTag[]> ListTags(CancellationToken cancellationToken)
    {
        return await inner.ListTags(credential, cancellationToken);
    }

    public async Task<GitTag?> GetTag(string tagName, CancellationToken cancellationToken)
    {
        return await inner.GetTag(tagName, credential, cancellationToken);
    }

    public async Task<GitNamedRef?> GetExactNamedRef(string refName, CancellationToken cancellationToken)
    {
        return await inner.GetExactNamedRef(refName, credential, cancellationToken);
    }

    public async Task<GitNamedRef?> SearchNamedGitRefOrNull(string refName, CancellationToken cancellationToken)
    {
        return await inner.SearchNamedGitRefOrNull(refName, credential, cancellationToken);
    }

    public async Task<GitRepositoryReference> ResolveGitRef(string gitRefName, CancellationToken cancellationToken)
    {
        return await inner.ResolveGitRef(gitRefName, credential, cancellationToken);
    }

    public async Task<(GitRef gitRef, GitCommit commit, IReadOnlyFileSystem fileSystem)> GetCommitReader(GitRef gitRef, CancellationToken cancellationToken)
    {
        return await inner.GetCommitReader(gitRef, credential, cancellationToken);
    }

    public async Task<GitCommit> GetTipOfRef(GitRef gitRef, CancellationToken cancellationToken)
    {
        return await inner.GetTipOfRef(gitRef, credential, cancellationToken);
    }

    public async Task<GitRepositoryReference> ResolveGitRefOrNull(string gitRefName, CancellationToken cancellationToken)
    {
        return await inner.ResolveGitRefOrNull(gitRefName, credential, cancellationToken);
    }

    public DirectoryInfo GetClonePath()
    {
        return inner.GetClonePath();
    }

    public async Task<GitBranch> CreateBranch(string newBranchName, GitRef? baseGitRef, CancellationToken cancellationToken)
    {
        return await inner.CreateBranch(newBranchName, baseGitRef, credential, cancellationToken);
    }

    public async Task EnsureCanConnectToRemote(CancellationToken cancellationToken)
    {
        await inner.EnsureCanConnectToRemote(credential, cancellationToken);
    }

    /// <summary>
    /// One author is chosen for the whole batch and applied to every commit definition. Each
    /// definition is built from its change set's modified and removed content and its description,
    /// with CommitAuthor.Octopus as the final argument.
    /// </summary>
    public async Task<GitCommit> CommitChangeSets(GitCommit? startingCommit, GitBranch gitBranch, GitChangeSet[] changeSets, CancellationToken cancellationToken)
    {
        CommitAuthor author;
        // All returns true for an empty array, so an empty batch takes the system author and never
        // calls the provider. A single change set not authored by the system switches the whole
        // batch. For example, with three change sets of which one is user-authored, all three
        // definitions carry the provider's author.
        if (changeSets.All(cs => cs.AuthoredBySystem))
        {
            author = CommitAuthor.Octopus;
        }
        else
        {
            // The credential's connection type is the only input, besides cancellation, that the
            // author lookup receives.
            author = await gitAuthorProvider.GetAuthorDetails(credential.ConnectionType, cancellationToken);
        }

        // Select is lazy. ToArray below materializes the definitions once, in the same order as
        // changeSets, before they reach the inner repository.
        var gitCommitDefinition = changeSets.Select(cs => new GitCommitDefinition(cs.Modified, cs.Removed, cs.Description, author, CommitAuthor.Octopus));
        return await inner.CommitChangeSets(startingCommit,
            gitBranch,
            gitCommitDefinition.ToArray(),
            this.credential,
            cancellationToken);
    }

    public async Task CloneRepository(CancellationToken cancellationToken)
    {
        await inner.CloneRepository(credential, cancellationToken);
    }

    public async Task<GitBranch> GetDefaultBranch(CancellationToken cancellationToken)
    {
        return await inner.GetDefaultBranch(credential, cancellationToken);
    }

    public async Task<bool> IsCommitReachableFromReference(GitCommit gitCommit, GitRef gitRef, CancellationToken cancellationToken)
    {
        return await inner.IsCommitReachableFromReference(gitCommit, gitRef, credential, cancellationToken);
    }

    public async Task<IEnumerable<string>> GetFilePathsChangedBetween(GitRepositoryReference from, GitRepositoryReference to, CancellationToken cancellationToken)
    {
        return await inner.GetFilePathsChangedBetween(from, to, credential, cancellationToken);
    }
}
