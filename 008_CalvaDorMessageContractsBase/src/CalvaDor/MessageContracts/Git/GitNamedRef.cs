using System.Diagnostics.CodeAnalysis;

namespace CalvaDor.MessageContracts.Git;

/// <summary>
/// A named reference under "refs/", such as a branch or a tag.
/// </summary>
public class GitNamedRef : GitRef
{
    public GitNamedRef(string value) : base(value)
    {
    }
}

public static class GitNamedRefExtensionMethods
{
    [return: NotNullIfNotNull(nameof(value))]
    public static GitNamedRef? ToGitNamedRef(this string? value) => value == null ? null : new GitNamedRef(value);
}
