using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Git;

/// <summary>
/// A reference as a user gave it, not yet resolved against the repository: it may name a branch,
/// a tag or a commit, fully qualified or not.
/// </summary>
public class GitUnknownRef : CaseSensitiveStringTinyType
{
    public GitUnknownRef(string value) : base(value)
    {
    }
}

public static class GitUnknownRefExtensionMethods
{
    [return: NotNullIfNotNull(nameof(value))]
    public static GitUnknownRef? ToGitUnknownRef(this string? value) => value == null ? null : new GitUnknownRef(value);

    /// <summary>
    /// Forgets what kind of reference it was, keeping its value.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static GitUnknownRef? ToGitUnknownRef(this GitRef? value) => value == null ? null : new GitUnknownRef(value.Value);
}
