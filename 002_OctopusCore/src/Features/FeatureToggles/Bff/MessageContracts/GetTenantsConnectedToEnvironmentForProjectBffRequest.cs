/*
 * Request contract for the tenants connected to one project in one deployment environment, with
 * the space ID sent alongside.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.FeatureToggles.Bff.MessageContracts;

[MessageContract]
public class GetTenantsConnectedToEnvironmentForProjectBffRequest : IRequest<GetTenantsConnectedToEnvironmentForProjectBffRequest, GetTenantsConnectedToEnvironmentForProjectBffResponse>
{
    protected GetTenantsConnectedToEnvironmentForProjectBffRequest()
    {
    }

    /// <summary>
    /// Stores all three IDs as given; the protected constructor leaves them null.
    /// </summary>
    public GetTenantsConnectedToEnvironmentForProjectBffRequest(SpaceId spaceId, ProjectId projectId, DeploymentEnvironmentId environmentId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        // The handler looks for this ID in each tenant's environment lists, requiring a match in
        // the same entry as ProjectId.
        EnvironmentId = environmentId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
    
    [Required]
    public ProjectId ProjectId { get; set; }
    
    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; set; }
}
