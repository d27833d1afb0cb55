/*
 * Message contract event reporting that deprovisioning failed for a project in an ephemeral
 * environment, identified by required environment and project ids set in the constructor. The
 * runbook run id is optional and can be set only at initialization.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class ProjectDeprovisioningFailedForEphemeralEnvironmentEvent : IEvent
{
    protected ProjectDeprovisioningFailedForEphemeralEnvironmentEvent()
    {
    }

    public ProjectDeprovisioningFailedForEphemeralEnvironmentEvent(DeploymentEnvironmentId environmentId, ProjectId projectId)
    {
        EnvironmentId = environmentId;
        ProjectId = projectId;
    }

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; }

    [Required]
    public ProjectId ProjectId { get; }

    /// <summary>
    /// Null when no deprovisioning runbook run is supplied.
    /// </summary>
    public RunbookRunId? DeprovisioningRunbookRunId { get; init; }
}
