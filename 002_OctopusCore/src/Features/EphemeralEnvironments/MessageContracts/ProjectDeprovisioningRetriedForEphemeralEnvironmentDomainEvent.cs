/*
 * Domain event recording that deprovisioning of a project in an ephemeral environment was retried.
 * It keeps the full environment and project, the new runbook run id and, optionally, the previous
 * one. ToApiEvent turns it into the message contract retry event, mapping the model ids to
 * contract ids and passing both run ids through unchanged.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

public class ProjectDeprovisioningRetriedForEphemeralEnvironmentDomainEvent : IDomainEvent, IMapToApiEvent
{
    protected ProjectDeprovisioningRetriedForEphemeralEnvironmentDomainEvent()
    {
    }

    public ProjectDeprovisioningRetriedForEphemeralEnvironmentDomainEvent(EphemeralDeploymentEnvironment environment, Project project, RunbookRunId newDeprovisioningRunbookRunId)
    {
        Environment = environment;
        Project = project;
        NewDeprovisioningRunbookRunId = newDeprovisioningRunbookRunId;
    }

    [Required]
    public EphemeralDeploymentEnvironment Environment { get; }

    [Required]
    public Project Project { get; }

    /// <summary>
    /// Init-only, so it can be set only in an object initializer. It stays null when no earlier run
    /// is given and is copied as null into the API event.
    /// </summary>
    [Optional]
    public RunbookRunId? OldDeprovisioningRunbookRunId { get; init; }

    /// <summary>
    /// Fixed by the public constructor and, unlike the old run id, not nullable.
    /// </summary>
    [Required]
    public RunbookRunId NewDeprovisioningRunbookRunId { get; }

    public IEvent ToApiEvent()
    {
        return new ProjectDeprovisioningRetriedForEphemeralEnvironmentEvent(
            Environment.Id.ToDeploymentEnvironmentId(),
            Project.Id.ToProjectId(),
            NewDeprovisioningRunbookRunId
        )
        {
            OldDeprovisioningRunbookRunId = OldDeprovisioningRunbookRunId
        };
    }
}
