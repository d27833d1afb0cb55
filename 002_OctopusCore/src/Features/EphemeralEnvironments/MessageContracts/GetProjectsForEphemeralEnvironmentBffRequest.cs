/*
 * Request contract that looks up projects for one deployment environment within one space. It
 * names GetProjectsForEphemeralEnvironmentBffResponse as its reply type, and both identifiers are
 * marked Required and can be set through public setters.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class GetProjectsForEphemeralEnvironmentBffRequest : IRequest<GetProjectsForEphemeralEnvironmentBffRequest, GetProjectsForEphemeralEnvironmentBffResponse>
{
    protected GetProjectsForEphemeralEnvironmentBffRequest() { }
    
    public GetProjectsForEphemeralEnvironmentBffRequest(SpaceId spaceId, DeploymentEnvironmentId deploymentEnvironmentId)
    {
        SpaceId = spaceId;
        DeploymentEnvironmentId = deploymentEnvironmentId;
    }
    
    [Required]
    public SpaceId SpaceId { get; set; }
    
    [Required]
    public DeploymentEnvironmentId DeploymentEnvironmentId { get; set; }
}
