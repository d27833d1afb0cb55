/*
 * Checks a repository URI against an allow-list pattern, trimming both sides first; a trailing '*'
 * makes it a case-insensitive prefix match.
 */
using System;

namespace Octopus.Core.Model.GitCredentials;

public static class RepositoryUrlMatcher
{
    public static bool IsMatch(Uri uri, RepositoryUrlPattern pattern)
    {
        var url = uri.OriginalString.Trim();
        var storedPattern = pattern.Value.Trim();

        if (storedPattern.EndsWith('*'))
            return url.StartsWith(storedPattern[..^1], StringComparison.OrdinalIgnoreCase);

        return string.Equals(StripGitSuffix(url), StripGitSuffix(storedPattern), StringComparison.OrdinalIgnoreCase);
    }

    private static string StripGitSuffix(string url)
    {
        var clean = url.Trim();
        return clean.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? clean[..^".git".Length] : clean;
    }
}
