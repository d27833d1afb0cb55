/*
 * Response for the lifecycle release command. Its constructor accepts only the lifecycle release
 * resource and hands it to the base, which exposes it as a general policy resource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Retention.MessageContracts;

[MessageContract]
public class ModifyDefaultLifecycleReleaseRetentionPolicyResponse : ModifyDefaultRetentionPolicyResponse
{
    protected ModifyDefaultLifecycleReleaseRetentionPolicyResponse()
    {
    }

    public ModifyDefaultLifecycleReleaseRetentionPolicyResponse(SpaceDefaultLifecycleReleaseRetentionPolicyResource policy)
        : base(policy)
    {
    }
}
