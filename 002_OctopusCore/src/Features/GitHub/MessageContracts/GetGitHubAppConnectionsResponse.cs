/*
 * Returns one page of connections together with paging totals. It also defines the resource shapes
 * it lists: each GitHubAppConnectionResource pairs a connection id with a
 * GitHubAppInstallationResource. That resource holds the typed installation id, the account's id,
 * login, avatar URL and type, and whether all repositories are covered.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class GetGitHubAppConnectionsResponse
{
    protected GetGitHubAppConnectionsResponse()
    {
    }

    /// <summary>
    /// The parameters run itemsPerPage, totalResults, numberOfPages, while the properties declare
    /// NumberOfPages before TotalResults, so callers must follow the parameter order. The counts
    /// are stored as given and nothing checks that they agree. For example, 45 results at 20 per
    /// page arrive as 3 pages only if the caller computed that.
    /// </summary>
    public GetGitHubAppConnectionsResponse(IReadOnlyList<GitHubAppConnectionResource> connections, int itemsPerPage, int totalResults, int numberOfPages)
    {
        Connections = connections;
        ItemsPerPage = itemsPerPage;
        TotalResults = totalResults;
        NumberOfPages = numberOfPages;
    }

    [Required]
    public IReadOnlyList<GitHubAppConnectionResource> Connections { get; set; }

    [Required]
    public int ItemsPerPage { get; set; }

    [Required]
    public int NumberOfPages { get; set; }

    [Required]
    public int TotalResults { get; set; }
}

/// <summary>
/// This is a plain class with no MessageContract attribute and no parameterless constructor, so it
/// is built only through this constructor.
/// </summary>
public class GitHubAppConnectionResource
{
    public GitHubAppConnectionResource(GitHubAppConnectionId id, GitHubAppInstallationResource installation)
    {
        Id = id;
        Installation = installation;
    }

    public GitHubAppConnectionId Id { get; protected set; }

    public GitHubAppInstallationResource Installation { get; protected set; }
}

/// <summary>
/// The installation id here is the typed GitHubAppInstallationId, whereas GitHubAppInstallation
/// stores InstallationId as a plain string.
/// </summary>
public class GitHubAppInstallationResource
{
    public GitHubAppInstallationResource(GitHubAppInstallationId installationId,
        string accountId,
        string accountLogin,
        string accountAvatarUrl,
        string accountType,
        bool allRepositories)
    {
        InstallationId = installationId;
        AccountId = accountId;
        AccountLogin = accountLogin;
        AccountAvatarUrl = accountAvatarUrl;
        AccountType = accountType;
        AllRepositories = allRepositories;
    }

    public GitHubAppInstallationId InstallationId { get; protected set; }

    public string AccountId { get; protected set; }

    public string AccountLogin { get; protected set; }

    public string AccountAvatarUrl { get; protected set; }

    public string AccountType { get; protected set; }

    public bool AllRepositories { get; protected set; }
}
