/*
 * Requests usage details for one Git credential, given by space ID and credential ID. It is
 * answered with a GetGitCredentialUsageByIdResponse that lists projects. Both IDs are required and
 * are set only by the public constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;

[MessageContract]
public class GetGitCredentialUsageByIdRequest : IRequest<GetGitCredentialUsageByIdRequest, GetGitCredentialUsageByIdResponse>, ISpaceScoped
{
    public GetGitCredentialUsageByIdRequest(SpaceId spaceId, GitCredentialId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    protected GetGitCredentialUsageByIdRequest()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public GitCredentialId Id { get; set; }
}
