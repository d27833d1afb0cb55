/*
 * Reads a pull request's status from the Azure DevOps REST API. It splits the repository URL into
 * organisation, project and repository, then requests that pull request. It maps the returned
 * status string onto the shared status enum.
 */
using System.Net.Http.Json;
using Newtonsoft.Json;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Git.PullRequests.Vendors.AzureDevOps;

public class AzureDevOpsPullRequestClient(HttpClient client, ITaskLog taskLog) : IGitVendorPullRequestClient
{
    public const string CloudHost = "dev.azure.com";

    private class GitPullRequest
    {
        [JsonProperty("status")]
        public string? Status { get; set; }
    }

    /// <summary>
    /// Matching ignores case. Any status not listed here ends up as Unknown.
    /// </summary>
    static readonly Dictionary<string, PullRequestStatus> AzureDevOpsStatusToStatusLookup = new(StringComparer.OrdinalIgnoreCase)
    {
        ["notSet"] = PullRequestStatus.Unknown,
        ["active"] = PullRequestStatus.Open,
        ["abandoned"] = PullRequestStatus.Closed,
        ["completed"] = PullRequestStatus.Merged
    };

    public async Task<PullRequestStatus> GetPullRequestStatus(Uri repoUrl, long pullRequestNumber, CancellationToken cancellationToken)
    {
        var (organization, project, repositoryId) = AzureDevOpsRepositoryUriParser.Parse(repoUrl);

        // The request always targets the cloud host, whatever host repoUrl has, and pins the REST
        // api-version.
        var getPullRequestUri = new Uri($"https://{CloudHost}/{organization}/{project}/_apis/git/repositories/{repositoryId}/pullRequests/{pullRequestNumber}?api-version=7.1");
        var response = await client.GetAsync(getPullRequestUri, cancellationToken);

        // A non-success HTTP status is logged and reported as Unknown instead of throwing.
        if (!response.IsSuccessStatusCode)
        {
            taskLog.Error($"Failed to get status of Azure DevOps pull request {pullRequestNumber}.");
            return PullRequestStatus.Unknown;
        }

        var pullRequest = await response.Content.ReadFromJsonAsync<GitPullRequest>(cancellationToken);

        // A null body or an unlisted status string also yields Unknown.
        return pullRequest is not null && AzureDevOpsStatusToStatusLookup.TryGetValue(pullRequest.Status!, out var status)
            ? status
            : PullRequestStatus.Unknown;
    }
}
