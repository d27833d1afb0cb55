/*
 * BFF request for the names of PlatformHub accounts in one space. SpaceId is required, while Ids
 * is optional and starts as an empty array.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;

public class GetPlatformHubAccountNamesBffRequest(SpaceId spaceId) : IRequest<GetPlatformHubAccountNamesBffRequest, GetPlatformHubAccountNamesBffResponse>
{
    [Required]
    public SpaceId SpaceId { get; set; } = spaceId;

    [Optional] public string[] Ids { get; set; } = [];
}
