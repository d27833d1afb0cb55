/*
 * Message contract event, built by the matching domain event's ToApiEvent, reporting that
 * deprovisioning was marked successful for a project in an ephemeral environment. It carries only
 * the environment and project ids, both required and fixed at construction.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent : IEvent
{
    protected ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent()
    {
    }

    public ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent(DeploymentEnvironmentId environmentId, ProjectId projectId)
    {
        EnvironmentId = environmentId;
        ProjectId = projectId;
    }

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; }

    [Required]
    public ProjectId ProjectId { get; }
}
