/*
 * Defines the case-insensitive string ID for repository cache entries, plus a conversion helper.
 * The helper returns null for null, empty or whitespace-only strings and otherwise wraps the
 * untrimmed value.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.GitHub
{
    public class GitHubRepositoryCacheEntryId : CaseInsensitiveStringTinyType
    {
        public GitHubRepositoryCacheEntryId(string value) : base(value)
        {
        }
    }

    public static class GitHubRepositoryCacheEntryIdExtensionMethods
    {
        [return: NotNullIfNotNull("value")]
        public static GitHubRepositoryCacheEntryId? ToGitHubRepositoryCacheId(this string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return new GitHubRepositoryCacheEntryId(value);
            }

            return null;
        }
    }
}
