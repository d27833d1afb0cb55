// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace Octopus.Git.Repositories.GitHub;

/// <summary>
/// A repository on github.com, by owner and name, as read from its URL
/// ("https://github.com/owner/name" with or without ".git" and a trailing slash).
/// </summary>
public class GitHubRepositoryIdentity
{
    static readonly Regex UrlPath = new(@"^/(?<owner>[A-Za-z0-9_.-]+)/(?<name>[A-Za-z0-9_.-]+?)(\.git)?/?$", RegexOptions.Compiled);

    GitHubRepositoryIdentity(string owner, string name)
    {
        Owner = owner;
        Name = name;
    }

    public string Owner { get; }

    public string Name { get; }

    /// <summary>GitHub names ignore case, so the key is in lower case.</summary>
    public string Key => $"{Owner}/{Name}".ToLowerInvariant();

    public Uri Uri => new($"https://github.com/{Owner}/{Name}.git");

    public static bool TryFromGitHubUrl(string? url, [NotNullWhen(true)] out GitHubRepositoryIdentity? identity)
    {
        identity = null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
            !string.Equals(uri.Host, "github.com", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Host, "www.github.com", StringComparison.OrdinalIgnoreCase))
            return false;

        var match = UrlPath.Match(uri.AbsolutePath);
        if (!match.Success)
            return false;

        identity = new GitHubRepositoryIdentity(match.Groups["owner"].Value, match.Groups["name"].Value);
        return true;
    }

    public override string ToString() => Key;
}
