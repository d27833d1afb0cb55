using System.Diagnostics.CodeAnalysis;

namespace CalvaDor.MessageContracts.Git;

/// <summary>
/// A branch, by its name as given ("main" or "refs/heads/main").
/// </summary>
public class GitBranch : GitNamedRef
{
    public GitBranch(string value) : base(value)
    {
    }
}

public static class GitBranchExtensionMethods
{
    [return: NotNullIfNotNull(nameof(value))]
    public static GitBranch? ToGitBranch(this string? value) => value == null ? null : new GitBranch(value);
}
