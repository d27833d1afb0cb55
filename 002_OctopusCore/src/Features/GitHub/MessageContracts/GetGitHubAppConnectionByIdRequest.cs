/*
 * A space-scoped request for one connection, identified by SpaceId and GitHubAppConnectionId and
 * answered by GetGitHubAppConnectionByIdResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class GetGitHubAppConnectionByIdRequest : IRequest<GetGitHubAppConnectionByIdRequest, GetGitHubAppConnectionByIdResponse>, ISpaceScoped
{
    protected GetGitHubAppConnectionByIdRequest()
    {
    }

    /// <summary>
    /// Both ids are settable only here or by subclasses through the protected setters. The
    /// parameterless constructor leaves them null, which [Required] rejects.
    /// </summary>
    public GetGitHubAppConnectionByIdRequest(SpaceId spaceId, GitHubAppConnectionId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; protected set; }

    [Required]
    public GitHubAppConnectionId Id { get; protected set; }
}
