/*
 * The space-scoped counterpart of the installation repository request. It carries the same string
 * installation id and paging inputs plus a SpaceId, and is answered by its own response class
 * instead of PaginatedCollection.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class GetGitHubRepositoriesForInstallationSpaceScopedRequest : IRequest<GetGitHubRepositoriesForInstallationSpaceScopedRequest, GetGitHubRepositoriesForInstallationSpaceScopedResponse>, ISpaceScoped
{
    protected GetGitHubRepositoriesForInstallationSpaceScopedRequest()
    {
    }

    /// <summary>
    /// The argument order is spaceId, installationId, skip, take. Skip and take are both ints, so
    /// swapping them still compiles and is caught only if the pagination validators reject the
    /// resulting values.
    /// </summary>
    public GetGitHubRepositoriesForInstallationSpaceScopedRequest(SpaceId spaceId, string installationId, int skip, int take)
    {
        SpaceId = spaceId;
        InstallationId = installationId;
        Skip = skip;
        Take = take;
    }

    [Required]
    public SpaceId SpaceId { get; protected set; }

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
