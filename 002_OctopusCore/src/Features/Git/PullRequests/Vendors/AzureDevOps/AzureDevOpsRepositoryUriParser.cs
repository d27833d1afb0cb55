namespace Octopus.Core.Features.Git.PullRequests.Vendors.AzureDevOps;

/// <summary>
/// Reads the organization, project and repository out of an Azure DevOps repository address of
/// the form "https://dev.azure.com/{organization}/{project}/_git/{repository}".
/// </summary>
public static class AzureDevOpsRepositoryUriParser
{
    const string GitSegment = "_git";

    public static (string Organization, string Project, string RepositoryId) Parse(Uri repositoryUri)
    {
        var segments = repositoryUri.SplitPathIntoSegments();
        if (segments.Length < 4 || !segments[2].Equals(GitSegment, StringComparison.OrdinalIgnoreCase)
            || segments.Take(4).Any(string.IsNullOrEmpty))
            throw new ArgumentException($"'{repositoryUri}' is not the address of an Azure DevOps repository.", nameof(repositoryUri));

        return (Uri.UnescapeDataString(segments[0]), Uri.UnescapeDataString(segments[1]), Uri.UnescapeDataString(segments[3]));
    }
}
