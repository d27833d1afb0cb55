/*
 * Message contract event reporting that provisioning a project into an ephemeral environment
 * failed, identified by required environment and project ids set in the constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class ProjectProvisioningFailedForEphemeralEnvironmentEvent : IEvent
{
    protected ProjectProvisioningFailedForEphemeralEnvironmentEvent()
    {
    }

    public ProjectProvisioningFailedForEphemeralEnvironmentEvent(DeploymentEnvironmentId environmentId, ProjectId projectId)
    {
        EnvironmentId = environmentId;
        ProjectId = projectId;
    }

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; }

    [Required]
    public ProjectId ProjectId { get; }

    /// <summary>
    /// Optional init-only id of the failed runbook run. It is filled in by the domain event's
    /// conversion and is null if left out.
    /// </summary>
    public RunbookRunId? ProvisioningRunbookRunId { get; init; }
}
