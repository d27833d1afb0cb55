// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
using CalvaDor.MessageContracts.Git;
using LibGit2Sharp;
using Octopus.Git.Credentials;

namespace Octopus.Git.Repositories.References;

/// <summary>
/// Lists the references of a remote repository.
/// </summary>
public interface IGitReferenceRetriever
{
    Task InvalidateReferences(CancellationToken cancellationToken);

    Task<IEnumerable<GitRepositoryReference>> References(IRepositoryGitCredential credential, CancellationToken cancellationToken);
}

/// <summary>
/// Asks the remote for its references each time (git ls-remote): branches, tags (an annotated tag
/// points at the commit it tags) and other refs under "refs/". HEAD and other symbolic references
/// are left out. Nothing is kept, so there is nothing to invalidate.
/// </summary>
public class GitReferenceRetriever : IGitReferenceRetriever
{
    const string PeeledSuffix = "^{}";
    readonly Uri uri;

    public GitReferenceRetriever(Uri uri)
    {
        this.uri = uri;
    }

    public Task InvalidateReferences(CancellationToken cancellationToken) => Task.CompletedTask;

    public async Task<IEnumerable<GitRepositoryReference>> References(IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        var readCredential = await credential.GetReadCredential(uri, cancellationToken);
        var remoteReferences = await Task.Run(() => Repository.ListRemoteReferences(uri.AbsoluteUri, readCredential.ToLibGit2SharpCredentialHandler()).ToList(), cancellationToken);

        var direct = remoteReferences.Where(r => !r.IsSymbolic() && r.TargetIdentifier is not null).ToList();
        var peeled = direct.Where(r => r.CanonicalName.EndsWith(PeeledSuffix, StringComparison.Ordinal))
                           .ToDictionary(r => r.CanonicalName.Substring(0, r.CanonicalName.Length - PeeledSuffix.Length), r => r.TargetIdentifier, StringComparer.Ordinal);

        var results = new List<GitRepositoryReference>();
        foreach (var reference in direct)
        {
            var name = reference.CanonicalName;
            if (name.EndsWith(PeeledSuffix, StringComparison.Ordinal) || !GitConstants.HasRefPrefix(name))
                continue;

            var target = new GitCommit(peeled.TryGetValue(name, out var commit) ? commit : reference.TargetIdentifier);
            if (GitConstants.HasBranchPrefix(name))
                results.Add(new GitRepositoryReference<GitBranch>(new GitBranch(name), target));
            else if (GitConstants.HasTagPrefix(name))
                results.Add(new GitRepositoryReference<GitTag>(new GitTag(name), target));
            else
                results.Add(new GitRepositoryReference<GitNamedRef>(new GitNamedRef(name), target));
        }

        return results;
    }
}

static class ReferenceExtensionMethods
{
    public static bool IsSymbolic(this Reference reference) => reference is SymbolicReference;
}
