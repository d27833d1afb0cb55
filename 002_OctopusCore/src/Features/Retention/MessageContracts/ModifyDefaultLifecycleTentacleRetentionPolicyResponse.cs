/*
 * Response for the lifecycle tentacle command. Its constructor takes only the lifecycle tentacle
 * resource and passes it to the base Policy property.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Retention.MessageContracts;

[MessageContract]
public class ModifyDefaultLifecycleTentacleRetentionPolicyResponse : ModifyDefaultRetentionPolicyResponse
{
    protected ModifyDefaultLifecycleTentacleRetentionPolicyResponse()
    {
    }

    public ModifyDefaultLifecycleTentacleRetentionPolicyResponse(SpaceDefaultLifecycleTentacleRetentionPolicyResource policy)
        : base(policy)
    {
    }
}
