/*
 * Carries the single environment found for GetDeploymentEnvironmentRequestV2 as a
 * BaseEnvironmentV2Resource, the same resource type used in the V2 list request and in the
 * cross-space reply.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class GetDeploymentEnvironmentResponseV2
{
    protected GetDeploymentEnvironmentResponseV2() { }

    public GetDeploymentEnvironmentResponseV2(BaseEnvironmentV2Resource environment)
    {
        Environment = environment;
    }

    [Required(AllowEmptyStrings = false)]
    public BaseEnvironmentV2Resource Environment { get; set; }
}
