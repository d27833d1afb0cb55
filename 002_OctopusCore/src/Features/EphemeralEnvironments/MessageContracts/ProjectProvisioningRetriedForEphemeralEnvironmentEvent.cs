/*
 * Message contract event reporting a provisioning retry for a project in an ephemeral environment.
 * The environment id, project id and new runbook run id are required and set by the constructor,
 * after which they cannot change. The previous run id is optional and init-only, and it is null
 * unless the creator supplies it, as the matching domain event does.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class ProjectProvisioningRetriedForEphemeralEnvironmentEvent : IEvent
{
    protected ProjectProvisioningRetriedForEphemeralEnvironmentEvent()
    {
    }

    public ProjectProvisioningRetriedForEphemeralEnvironmentEvent(DeploymentEnvironmentId environmentId, ProjectId projectId, RunbookRunId newProvisioningRunbookRunId)
    {
        EnvironmentId = environmentId;
        ProjectId = projectId;
        NewProvisioningRunbookRunId = newProvisioningRunbookRunId;
    }

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; }

    [Required]
    public ProjectId ProjectId { get; }

    [Optional]
    public RunbookRunId? OldProvisioningRunbookRunId { get; init; }

    [Required]
    public RunbookRunId NewProvisioningRunbookRunId { get; }
}
