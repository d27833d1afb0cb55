using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace CalvaDor.MessageContracts.Git;

/// <summary>
/// A commit, by its hash.
/// </summary>
public class GitCommit : GitRef
{
    public GitCommit(string value) : base(value)
    {
    }

    /// <summary>
    /// True when the name could be a commit hash: a full SHA-1 (40) or SHA-256 (64) hash, or an
    /// abbreviated one of at least 7 characters, in hexadecimal digits only.
    /// </summary>
    public static bool LooksLikeACommit(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length < 7 || value.Length > 64)
        {
            return false;
        }

        return value.All(char.IsAsciiHexDigit);
    }
}

public static class GitCommitExtensionMethods
{
    [return: NotNullIfNotNull(nameof(value))]
    public static GitCommit? ToGitCommit(this string? value) => value == null ? null : new GitCommit(value);
}
