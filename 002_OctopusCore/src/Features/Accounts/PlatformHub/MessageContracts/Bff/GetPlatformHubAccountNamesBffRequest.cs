/*
 * Request message for Platform Hub account names within a space. It names a space and can narrow
 * the result to particular ids.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Accounts.PlatformHub.MessageContracts.Bff;

[MessageContract]
public class GetPlatformHubAccountNamesBffRequest : IRequest<GetPlatformHubAccountNamesBffRequest, GetPlatformHubAccountNamesBffResponse>
{
    public GetPlatformHubAccountNamesBffRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    /// <summary>
    /// Defaults to an empty array, so the property is never null unless a caller sets it to null.
    /// </summary>
    [Optional]
    public string[] Ids { get; set; } = [];
}
