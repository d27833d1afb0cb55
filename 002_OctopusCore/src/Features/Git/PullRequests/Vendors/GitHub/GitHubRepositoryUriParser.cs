namespace Octopus.Core.Features.Git.PullRequests.Vendors.GitHub;

/// <summary>
/// Reads the owner and repository name out of a GitHub repository address, for example
/// "https://github.com/OctopusSamples/repo.git" gives ("OctopusSamples", "repo").
/// </summary>
public static class GitHubRepositoryUriParser
{
    const string GitHubHost = "github.com";

    public static bool IsGitHub(Uri repositoryUri)
        => repositoryUri.IsAbsoluteUri
           && (repositoryUri.Host.Equals(GitHubHost, StringComparison.OrdinalIgnoreCase)
               || repositoryUri.Host.Equals("www." + GitHubHost, StringComparison.OrdinalIgnoreCase));

    public static (string Owner, string Repository) ParseOwnerAndRepository(Uri repositoryUri)
    {
        var segments = repositoryUri.SplitPathIntoSegments();
        if (segments.Length < 2 || string.IsNullOrEmpty(segments[0]) || string.IsNullOrEmpty(segments[1]))
            throw new ArgumentException($"'{repositoryUri}' is not the address of a GitHub repository.", nameof(repositoryUri));

        return (segments[0], segments[1]);
    }
}
