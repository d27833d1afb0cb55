using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Features.Feeds.MessageContracts;

/// <summary>
/// Returns every feed in a space with no filtering or paging.
/// </summary>
[MessageContract]
public class GetAllFeedsRequest : IRequest<GetAllFeedsRequest, GetAllFeedsResponse>
{
    protected GetAllFeedsRequest()
    {
    }

    public GetAllFeedsRequest(SpaceId? spaceId)
    {
        SpaceId = spaceId;
    }

    /// <summary>
    /// The space id, if omitted, the default will be used. This can only be omitted if the server is running in single space mode.
    /// </summary>
    [Required]
    public SpaceId? SpaceId { get; set; }

    /// <summary>
    /// Hidden from the generated API description; null when the caller sends no version.
    /// </summary>
    [Optional]
    [SwaggerIgnore]
    public SemanticVersion? ClientVersion { get; set; }
}
