/*
 * Message contract event reporting that a project was provisioned into an ephemeral environment,
 * with required environment and project ids fixed by the constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class ProjectProvisionedForEphemeralEnvironmentEvent : IEvent
{
    protected ProjectProvisionedForEphemeralEnvironmentEvent()
    {
    }

    public ProjectProvisionedForEphemeralEnvironmentEvent(DeploymentEnvironmentId environmentId, ProjectId projectId)
    {
        EnvironmentId = environmentId;
        ProjectId = projectId;
    }

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; }

    [Required]
    public ProjectId ProjectId { get; }

    /// <summary>
    /// Set through an initializer by the domain event's conversion, and null when a creator leaves
    /// it out.
    /// </summary>
    public RunbookRunId? ProvisioningRunbookRunId { get; init; }
}
