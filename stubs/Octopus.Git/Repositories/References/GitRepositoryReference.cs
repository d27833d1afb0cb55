// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
using CalvaDor.MessageContracts.Git;

namespace Octopus.Git.Repositories.References;

/// <summary>
/// A reference of the repository and the commit it points at.
/// </summary>
public class GitRepositoryReference
{
    public GitRepositoryReference(GitRef reference, GitCommit target)
    {
        Reference = reference;
        Target = target;
    }

    public GitRef Reference { get; }

    public GitCommit Target { get; }

    public override string ToString() => $"{Reference} -> {Target}";
}

/// <summary>
/// A reference whose kind is known (a branch, a tag, a named ref or a commit).
/// </summary>
public class GitRepositoryReference<TGitRef> : GitRepositoryReference where TGitRef : GitRef
{
    public GitRepositoryReference(TGitRef reference, GitCommit target)
        : base(reference, target)
    {
        Reference = reference;
    }

    public new TGitRef Reference { get; }
}
