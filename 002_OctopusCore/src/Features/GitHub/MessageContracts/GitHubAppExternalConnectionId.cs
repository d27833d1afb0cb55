/*
 * Wraps a string as a typed external connection id and adds an extension method that converts
 * nullable strings into it.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.GitHub.MessageContracts;

public class GitHubAppExternalConnectionId : CaseInsensitiveStringTinyType
{
    public GitHubAppExternalConnectionId(string value) : base(value)
    {
    }
}

public static class GitHubAppRemoteConnectionIdExtensionMethods
{
    /// <summary>
    /// Returns null for null, empty or whitespace-only input and otherwise wraps the string
    /// unchanged, with no trimming. For example, "  " gives null, while " x" keeps its leading
    /// space.
    /// </summary>
    [return: NotNullIfNotNull("value")]
    public static GitHubAppExternalConnectionId? ToGitHubAppExternalConnectionId(
        this string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : new GitHubAppExternalConnectionId(value);
    }
}
