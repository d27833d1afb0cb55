/*
 * Response carrying the space default retention policy resource that was found. Policy is set by
 * the public constructor, or by code in the same assembly through the internal setter.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Retention.MessageContracts;

[MessageContract]
public class GetDefaultRetentionPolicyByTypeResponse
{
    public GetDefaultRetentionPolicyByTypeResponse(SpaceDefaultRetentionPolicyResource policy)
    {
        Policy = policy;
    }

    protected GetDefaultRetentionPolicyByTypeResponse()
    {
    }

    [Required] public SpaceDefaultRetentionPolicyResource Policy { get; internal set; } = null!;
}
