// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Git;

public static class GitRefExtensionMethods
{
    /// <summary>
    /// "refs/heads/x" is a branch, "refs/tags/x" a tag, any other "refs/..." a named ref, a full
    /// commit hash (40 or 64 hexadecimal digits) a commit, and any other name a branch.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static GitRef? ToGitRef(this string? value)
    {
        if (value is null)
            return null;
        if (GitConstants.HasBranchPrefix(value))
            return new GitBranch(value);
        if (GitConstants.HasTagPrefix(value))
            return new GitTag(value);
        if (GitConstants.HasRefPrefix(value))
            return new GitNamedRef(value);
        if ((value.Length == 40 || value.Length == 64) && GitCommit.LooksLikeACommit(value))
            return new GitCommit(value);
        return new GitBranch(value);
    }

    /// <summary>
    /// The fully qualified name: "main" as a branch is "refs/heads/main", "v1" as a tag
    /// "refs/tags/v1"; named refs and commits are already complete.
    /// </summary>
    public static string ToCanonicalName(this GitRef gitRef) => gitRef switch
    {
        GitBranch branch => GitConstants.HasBranchPrefix(branch.Value) ? branch.Value : GitConstants.BranchPrefix + branch.Value,
        GitTag tag => GitConstants.HasTagPrefix(tag.Value) ? tag.Value : GitConstants.TagPrefix + tag.Value,
        _ => gitRef.Value
    };

    /// <summary>
    /// The name a person uses: "refs/heads/main" is "main", "refs/tags/v1" "v1", "refs/pull/1/head"
    /// "pull/1/head"; a commit keeps its hash.
    /// </summary>
    public static string ToShortName(this GitRef gitRef)
    {
        var value = gitRef.Value;
        if (gitRef is GitCommit)
            return value;
        if (GitConstants.HasBranchPrefix(value))
            return value.Substring(GitConstants.BranchPrefix.Length);
        if (GitConstants.HasTagPrefix(value))
            return value.Substring(GitConstants.TagPrefix.Length);
        if (gitRef is not GitBranch && gitRef is not GitTag && GitConstants.HasRefPrefix(value))
            return value.Substring(GitConstants.RefPrefix.Length);
        return value;
    }

    /// <summary>"Branch", "Tag", "Commit" or "Reference", for messages.</summary>
    public static string GetRefTypeName(this GitRef gitRef) => gitRef switch
    {
        GitBranch => "Branch",
        GitTag => "Tag",
        GitCommit => "Commit",
        _ => "Reference"
    };
}
