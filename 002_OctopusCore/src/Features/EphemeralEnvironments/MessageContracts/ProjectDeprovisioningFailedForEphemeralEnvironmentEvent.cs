/*
 * Event contract that reports failed deprovisioning with ids only. Its two Required ids are fixed
 * by the constructor, and the runbook run id is optional and init-only, so it may be null.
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
    public ProjectDeprovisioningFailedForEphemeralEnvironmentEvent(DeploymentEnvironmentId environmentId, ProjectId projectId)
    {
        EnvironmentId = environmentId;
        ProjectId = projectId;
    }

    protected ProjectDeprovisioningFailedForEphemeralEnvironmentEvent() { }

    [Required] public DeploymentEnvironmentId EnvironmentId { get; }

    [Required] public ProjectId ProjectId { get; }

    public RunbookRunId? DeprovisioningRunbookRunId { get; init; }
}
