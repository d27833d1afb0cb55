/*
 * Case-insensitive string identifier for a GitHub App connection. Its extension method maps null,
 * empty or whitespace strings to null and wraps any other string as given.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.GitHub.MessageContracts;

public class GitHubAppConnectionId : CaseInsensitiveStringTinyType
{
    public GitHubAppConnectionId(string value) : base(value)
    {
    }
}

public static class GitHubAppConnectionIdExtensionMethods
{
    [return: NotNullIfNotNull("value")]
    public static GitHubAppConnectionId? ToGitHubAppConnectionId(this string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            ? new GitHubAppConnectionId(value)
            : null;
    }
}
