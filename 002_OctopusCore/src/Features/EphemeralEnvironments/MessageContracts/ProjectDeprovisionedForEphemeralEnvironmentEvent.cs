/*
 * Event contract that reports a project deprovisioned from an environment using ids only.
 * EnvironmentId and ProjectId are Required and can be set only by the constructor. The runbook run
 * id is optional and can be given only in an object initializer.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class ProjectDeprovisionedForEphemeralEnvironmentEvent : IEvent
{
    public ProjectDeprovisionedForEphemeralEnvironmentEvent(DeploymentEnvironmentId environmentId, ProjectId projectId)
    {
        EnvironmentId = environmentId;
        ProjectId = projectId;
    }

    protected ProjectDeprovisionedForEphemeralEnvironmentEvent() { }

    [Required] public DeploymentEnvironmentId EnvironmentId { get; }

    [Required] public ProjectId ProjectId { get; }

    public RunbookRunId? DeprovisioningRunbookRunId { get; init; }
}
