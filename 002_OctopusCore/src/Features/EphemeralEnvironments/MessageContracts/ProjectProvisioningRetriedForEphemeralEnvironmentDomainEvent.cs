/*
 * Domain event recording that provisioning of a project in an ephemeral environment was retried.
 * It holds the full environment and project, the required new runbook run id and an optional
 * previous one. ToApiEvent maps the environment and project ids to contract ids, passes the new
 * run id to the constructor and passes the old one through an initializer.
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

public class ProjectProvisioningRetriedForEphemeralEnvironmentDomainEvent : IDomainEvent, IMapToApiEvent
{
    protected ProjectProvisioningRetriedForEphemeralEnvironmentDomainEvent()
    {
    }

    public ProjectProvisioningRetriedForEphemeralEnvironmentDomainEvent(EphemeralDeploymentEnvironment environment, Project project, RunbookRunId newProvisioningRunbookRunId)
    {
        Environment = environment;
        Project = project;
        NewProvisioningRunbookRunId = newProvisioningRunbookRunId;
    }

    [Required]
    public EphemeralDeploymentEnvironment Environment { get; }

    [Required]
    public Project Project { get; }

    [Required]
    public RunbookRunId NewProvisioningRunbookRunId { get; }

    /// <summary>
    /// Init-only, so it can be set only when the event is created. When omitted it is null and
    /// stays null in the API event.
    /// </summary>
    [Optional]
    public RunbookRunId? OldProvisioningRunbookRunId { get; init; }

    public IEvent ToApiEvent()
    {
        return new ProjectProvisioningRetriedForEphemeralEnvironmentEvent(
            Environment.Id.ToDeploymentEnvironmentId(),
            Project.Id.ToProjectId(),
            NewProvisioningRunbookRunId
        )
        {
            OldProvisioningRunbookRunId = OldProvisioningRunbookRunId
        };
    }
}
