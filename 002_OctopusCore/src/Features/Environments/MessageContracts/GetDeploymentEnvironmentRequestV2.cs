/*
 * Asks for one environment by id within a space and gets back GetDeploymentEnvironmentResponseV2,
 * which holds a BaseEnvironmentV2Resource rather than an EnvironmentResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class GetDeploymentEnvironmentRequestV2 : IRequest<GetDeploymentEnvironmentRequestV2, GetDeploymentEnvironmentResponseV2>, ISpaceScoped
{
    protected GetDeploymentEnvironmentRequestV2() { }

    /// <summary>
    /// Both required values come in through this constructor; the protected one leaves them at
    /// their defaults.
    /// </summary>
    public GetDeploymentEnvironmentRequestV2(SpaceId spaceId, DeploymentEnvironmentId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public DeploymentEnvironmentId Id { get; set; }
}
