/*
 * Command that marks deprovisioning as successful for one project's environment within a space.
 * Its second type argument names MarkEphemeralEnvironmentDeprovisioningSuccessfulResponse as the
 * reply type, and the class declares itself space scoped next to its SpaceId property. The three
 * identifiers are marked Required and stay publicly settable.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class MarkEphemeralEnvironmentDeprovisioningSuccessfulCommand : ICommand<MarkEphemeralEnvironmentDeprovisioningSuccessfulCommand, MarkEphemeralEnvironmentDeprovisioningSuccessfulResponse>, ISpaceScoped
{
    public MarkEphemeralEnvironmentDeprovisioningSuccessfulCommand(SpaceId spaceId, ProjectId projectId, DeploymentEnvironmentId environmentId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        EnvironmentId = environmentId;
    }

    protected MarkEphemeralEnvironmentDeprovisioningSuccessfulCommand() { }

    [Required]
    public SpaceId SpaceId { get; set; }
    
    [Required]
    public ProjectId ProjectId { get; set; }
    
    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; set; }
}
