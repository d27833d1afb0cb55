using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.IssueTrackers.GitHub;

/// <summary>
/// Checks that the server can reach GitHub at the base URL with the credentials given.
/// </summary>
[MessageContract]
public class GitHubConnectivityCheckRequest : IRequest<GitHubConnectivityCheckRequest, GitHubConnectivityCheckResponse>, ISystemScoped
{
    protected GitHubConnectivityCheckRequest()
    {
    }

    public GitHubConnectivityCheckRequest(string baseUrl)
    {
        BaseUrl = baseUrl;
    }

    [Required]
    public string BaseUrl { get; set; } = default!;

    [Optional]
    public string? UserName { get; set; }

    [Optional]
    public string? Password { get; set; }
}
