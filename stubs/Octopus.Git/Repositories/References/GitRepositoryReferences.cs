// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
using CalvaDor.MessageContracts.Git;
using Octopus.Git.Credentials;

namespace Octopus.Git.Repositories.References;

/// <summary>
/// Looks references of one repository up by kind and name. A name may be given short ("main") or
/// fully qualified ("refs/heads/main").
/// </summary>
public interface IGitRepositoryReferences : IDisposable
{
    Task InvalidateReferences(CancellationToken cancellationToken);
    Task<bool> HasReferences(IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<IEnumerable<GitRepositoryReference>> References(IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<IEnumerable<GitRepositoryReference<GitBranch>>> Branches(IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<GitRepositoryReference<GitBranch>?> BranchOrNull(string branchName, IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<IEnumerable<GitRepositoryReference<GitTag>>> Tags(IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<GitRepositoryReference<GitTag>?> TagOrNull(string tagName, IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<GitRepositoryReference<GitNamedRef>?> ExactNamedReferenceOrNull(string refName, IRepositoryGitCredential credential, CancellationToken cancellationToken);
    Task<GitRepositoryReference<GitNamedRef>?> SearchNamedGitRefOrNull(string refName, IRepositoryGitCredential credential, CancellationToken cancellationToken);
}

public class GitRepositoryReferences : IGitRepositoryReferences
{
    readonly IGitReferenceRetriever retriever;

    public GitRepositoryReferences(IGitReferenceRetriever retriever)
    {
        this.retriever = retriever;
    }

    public Task InvalidateReferences(CancellationToken cancellationToken) => retriever.InvalidateReferences(cancellationToken);

    public async Task<bool> HasReferences(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        => (await References(credential, cancellationToken)).Any();

    public Task<IEnumerable<GitRepositoryReference>> References(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        => retriever.References(credential, cancellationToken);

    public async Task<IEnumerable<GitRepositoryReference<GitBranch>>> Branches(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        => (await References(credential, cancellationToken)).OfType<GitRepositoryReference<GitBranch>>().ToList();

    public async Task<GitRepositoryReference<GitBranch>?> BranchOrNull(string branchName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        var canonicalName = new GitBranch(branchName).ToCanonicalName();
        return (await Branches(credential, cancellationToken)).FirstOrDefault(b => b.Reference.Value == canonicalName);
    }

    public async Task<IEnumerable<GitRepositoryReference<GitTag>>> Tags(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        => (await References(credential, cancellationToken)).OfType<GitRepositoryReference<GitTag>>().ToList();

    public async Task<GitRepositoryReference<GitTag>?> TagOrNull(string tagName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        var canonicalName = new GitTag(tagName).ToCanonicalName();
        return (await Tags(credential, cancellationToken)).FirstOrDefault(t => t.Reference.Value == canonicalName);
    }

    /// <summary>The reference whose full name is exactly the one given.</summary>
    public async Task<GitRepositoryReference<GitNamedRef>?> ExactNamedReferenceOrNull(string refName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        var match = (await References(credential, cancellationToken)).FirstOrDefault(r => r.Reference is GitNamedRef && r.Reference.Value == refName);
        return match is null ? null : new GitRepositoryReference<GitNamedRef>((GitNamedRef)match.Reference, match.Target);
    }

    /// <summary>The full name first, then a branch of that name, then a tag of that name.</summary>
    public async Task<GitRepositoryReference<GitNamedRef>?> SearchNamedGitRefOrNull(string refName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        var exact = await ExactNamedReferenceOrNull(refName, credential, cancellationToken);
        if (exact is not null)
            return exact;

        var branch = await BranchOrNull(refName, credential, cancellationToken);
        if (branch is not null)
            return new GitRepositoryReference<GitNamedRef>(branch.Reference, branch.Target);

        var tag = await TagOrNull(refName, credential, cancellationToken);
        return tag is null ? null : new GitRepositoryReference<GitNamedRef>(tag.Reference, tag.Target);
    }

    public void Dispose()
    {
        (retriever as IDisposable)?.Dispose();
    }
}
