/*
 * Asks for one Git credential by space ID and credential ID, and is answered with
 * GetGitCredentialByIdResponse. Both IDs are required and are set by the public constructor. The
 * protected constructor leaves them unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;

[MessageContract]
public class GetGitCredentialByIdRequest : IRequest<GetGitCredentialByIdRequest, GetGitCredentialByIdResponse>, ISpaceScoped
{
    public GetGitCredentialByIdRequest(SpaceId spaceId, GitCredentialId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    protected GetGitCredentialByIdRequest()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public GitCredentialId Id { get; set; }
}
