/*
 * A space-scoped request for the repositories of one connection. It is answered by
 * GetGitHubRepositoriesForConnectionResponse with a list that has no paging.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class GetGitHubRepositoriesForConnectionRequest : IRequest<GetGitHubRepositoriesForConnectionRequest, GetGitHubRepositoriesForConnectionResponse>, ISpaceScoped
{
    protected GetGitHubRepositoriesForConnectionRequest()
    {
    }

    /// <summary>
    /// Unlike the installation-based repository requests, this takes no skip or take. The ids are
    /// settable only here or by subclasses.
    /// </summary>
    public GetGitHubRepositoriesForConnectionRequest(SpaceId spaceId, GitHubAppConnectionId connectionId)
    {
        SpaceId = spaceId;
        ConnectionId = connectionId;
    }

    [Required]
    public SpaceId SpaceId { get; protected set; }

    [Required]
    public GitHubAppConnectionId ConnectionId { get; protected set; }
}
