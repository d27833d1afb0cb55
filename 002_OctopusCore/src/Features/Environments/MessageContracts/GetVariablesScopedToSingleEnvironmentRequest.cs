/*
 * Requests the variables scoped to a single environment in a space, and is answered with
 * GetVariablesScopedToSingleEnvironmentResponse.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Variables;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class GetVariablesScopedToSingleEnvironmentRequest : IRequest<GetVariablesScopedToSingleEnvironmentRequest,
    GetVariablesScopedToSingleEnvironmentResponse>, ISpaceScoped
{
    /// <summary>
    /// Protected, so outside the type hierarchy both ids must be supplied.
    /// </summary>
    protected GetVariablesScopedToSingleEnvironmentRequest() { }

    /// <summary>
    /// Chains to the empty protected constructor, then sets both Required ids.
    /// </summary>
    public GetVariablesScopedToSingleEnvironmentRequest(SpaceId spaceId, DeploymentEnvironmentId environmentId) : this()
    {
        SpaceId = spaceId;
        EnvironmentId = environmentId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; set; }
}
