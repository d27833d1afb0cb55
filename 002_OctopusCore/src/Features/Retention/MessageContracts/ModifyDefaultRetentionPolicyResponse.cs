/*
 * Response returning a default retention policy as a resource. Derived responses narrow the
 * constructor argument to one specific policy resource type.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Retention.MessageContracts;

[MessageContract]
public class ModifyDefaultRetentionPolicyResponse
{
    public ModifyDefaultRetentionPolicyResponse(SpaceDefaultRetentionPolicyResource policy)
    {
        Policy = policy;
    }

    protected ModifyDefaultRetentionPolicyResponse()
    {
    }

    [Required] public SpaceDefaultRetentionPolicyResource Policy { get; set; } = null!;
}
