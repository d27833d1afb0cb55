/*
 * Message contract event reporting that provisioning was marked successful for a project in an
 * ephemeral environment. It is produced by the matching domain event's conversion and carries just
 * the required environment and project ids, both fixed at construction.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent : IEvent
{
    protected ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent()
    {
    }

    public ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent(DeploymentEnvironmentId environmentId, ProjectId projectId)
    {
        EnvironmentId = environmentId;
        ProjectId = projectId;
    }

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; }

    [Required]
    public ProjectId ProjectId { get; }
}
