/*
 * Command that marks provisioning as successful for one project's environment within a space. It
 * has the same shape as the deprovisioning command: three Required, settable identifiers, a
 * protected empty constructor, and MarkEphemeralEnvironmentProvisioningSuccessfulResponse as its
 * reply type.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class MarkEphemeralEnvironmentProvisioningSuccessfulCommand : ICommand<MarkEphemeralEnvironmentProvisioningSuccessfulCommand, MarkEphemeralEnvironmentProvisioningSuccessfulResponse>, ISpaceScoped
{
    public MarkEphemeralEnvironmentProvisioningSuccessfulCommand(SpaceId spaceId, ProjectId projectId, DeploymentEnvironmentId environmentId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        EnvironmentId = environmentId;
    }

    protected MarkEphemeralEnvironmentProvisioningSuccessfulCommand() { }

    [Required]
    public SpaceId SpaceId { get; set; }
    
    [Required]
    public ProjectId ProjectId { get; set; }
    
    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; set; }
}
