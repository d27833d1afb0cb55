/*
 * Defines a case-insensitive string ID type for account cache entries and a conversion that
 * returns null for null, empty or whitespace-only input. Any other value is wrapped untrimmed, as
 * given.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.GitHub
{
    public class GitHubAccountCacheEntryId : CaseInsensitiveStringTinyType
    {
        public GitHubAccountCacheEntryId(string value) : base(value)
        {
        }
    }

    public static class GitHubAccountCacheEntryIdExtensionMethods
    {
        [return: NotNullIfNotNull("value")]
        public static GitHubAccountCacheEntryId? ToGitHubAccountCacheId(this string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return new GitHubAccountCacheEntryId(value);
            }

            return null;
        }
    }
}
