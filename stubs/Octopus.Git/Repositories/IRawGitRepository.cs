// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
using CalvaDor.MessageContracts.Git;
using Octopus.Git.Credentials;
using Octopus.Git.Repositories.References;

namespace Octopus.Git.Repositories;

/// <summary>
/// One remote repository. Every operation that reaches the remote takes the credential to use.
/// </summary>
public interface IRawGitRepository : IDisposable
{
    Uri Uri { get; }

    Task InvalidateReferences(CancellationToken cancellationToken);
    Task<GitRef[]> ListReferences(IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<GitBranch[]> ListBranches(IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<GitBranch?> GetBranch(string branchName, IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<GitTag[]> ListTags(IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<GitTag?> GetTag(string tagName, IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<GitNamedRef?> GetExactNamedRef(string refName, IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<GitNamedRef?> SearchNamedGitRefOrNull(string refName, IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<GitRepositoryReference> ResolveGitRef(string gitRefName, IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<GitRepositoryReference?> ResolveGitRefOrNull(string gitRefName, IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<(GitRef GitRef, GitCommit GitCommit, IReadOnlyFileSystem FileSystem)> GetCommitReader(GitRef gitRef, IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<GitCommit> GetTipOfRef(GitRef gitRef, IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<GitBranch> CreateBranch(string newBranchName, GitRef baseGitRef, IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<GitCommit?> CommitChangeSets(GitCommit? startingCommit, GitBranch gitBranch, GitCommitDefinition[] commitDefinitions, IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<IEnumerable<string>> GetFilePathsChangedBetween(GitRepositoryReference from, GitRepositoryReference to, IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<GitBranch?> GetDefaultBranch(IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<bool> IsCommitReachableFromReference(GitCommit gitCommit, GitRef gitRef, IRepositoryGitCredential credential, CancellationToken cancellationToken);
    DirectoryInfo GetClonePath();
    Task EnsureCanConnectToRemote(IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task CloneRepository(IRepositoryGitCredential credential, CancellationToken cancellationToken);
}
