/*
 * Request message asking for one space's default retention policy of a given retention type. It is
 * answered with a GetDefaultRetentionPolicyByTypeResponse and is space-scoped through the SpaceId
 * it carries.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Retention.MessageContracts;

[MessageContract]
public class
    GetDefaultRetentionPolicyByTypeRequest : IRequest<GetDefaultRetentionPolicyByTypeRequest,
    GetDefaultRetentionPolicyByTypeResponse>, ISpaceScoped
{
    public GetDefaultRetentionPolicyByTypeRequest(SpaceId spaceId, RetentionTypeResource retentionType)
    {
        SpaceId = spaceId;
        RetentionType = retentionType;
    }

    /// <summary>
    /// Protected parameterless constructor leaves both required properties null until their setters
    /// assign them.
    /// </summary>
    protected GetDefaultRetentionPolicyByTypeRequest()
    {
    }

    [Required] public SpaceId SpaceId { get; set; } = null!;
    [Required] public RetentionTypeResource RetentionType { get; set; } = null!;
}
