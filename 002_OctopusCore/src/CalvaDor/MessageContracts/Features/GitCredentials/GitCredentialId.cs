using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.GitCredentials;

/// <summary>
/// Holds the id of a git credential as a string, compared without regard to case.
/// </summary>
public class GitCredentialId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public GitCredentialId(string value) : base(value)
    {
    }
}

public static class GitCredentialIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static GitCredentialId? ToGitCredentialId(this string? value) => value == null ? null : new GitCredentialId(value);
}
