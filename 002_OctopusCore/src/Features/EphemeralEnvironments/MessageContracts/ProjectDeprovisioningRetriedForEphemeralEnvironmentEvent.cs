/*
 * Message contract event reporting a deprovisioning retry for a project in an ephemeral
 * environment. It carries the environment and project ids and the new runbook run id, all required
 * and set by the constructor. The previous run id is optional and init-only, and it is null unless
 * the creator supplies it, as the matching domain event does through an initializer.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class ProjectDeprovisioningRetriedForEphemeralEnvironmentEvent : IEvent
{
    protected ProjectDeprovisioningRetriedForEphemeralEnvironmentEvent()
    {
    }

    public ProjectDeprovisioningRetriedForEphemeralEnvironmentEvent(DeploymentEnvironmentId environmentId, ProjectId projectId, RunbookRunId newDeprovisioningRunbookRunId)
    {
        EnvironmentId = environmentId;
        ProjectId = projectId;
        NewDeprovisioningRunbookRunId = newDeprovisioningRunbookRunId;
    }

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; }

    [Required]
    public ProjectId ProjectId { get; }

    [Optional]
    public RunbookRunId? OldDeprovisioningRunbookRunId { get; init; }

    [Required]
    public RunbookRunId NewDeprovisioningRunbookRunId { get; }
}
