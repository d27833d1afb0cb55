/*
 * A system-scoped, paginated request for one installation's repositories. It is answered by the
 * shared PaginatedCollection<GitHubRepositoryResponse> type, not by a dedicated response class.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class GetGitHubRepositoriesForInstallationRequest : IRequest<GetGitHubRepositoriesForInstallationRequest, PaginatedCollection<GitHubRepositoryResponse>>, ISystemScoped
{
    protected GetGitHubRepositoriesForInstallationRequest()
    {
    }

    public GetGitHubRepositoriesForInstallationRequest(string installationId, int skip, int take)
    {
        InstallationId = installationId;
        Skip = skip;
        Take = take;
    }

    /// <summary>
    /// The installation id is a plain string here, not GitHubAppInstallationId. It has a protected
    /// setter, while Skip and Take keep public setters.
    /// </summary>
    [Required]
    public string InstallationId { get; protected set; }

    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Required]
    public int Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Required]
    public int Take { get; set; }
}
