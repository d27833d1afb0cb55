/*
 * Domain event recording that a project was provisioned into an ephemeral environment, holding the
 * full environment and project and the provisioning runbook run id. ToApiEvent builds the message
 * contract event from the mapped environment and project ids. It copies the run id in through an
 * initializer, because the contract event's constructor does not take it.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

public class ProjectProvisionedForEphemeralEnvironmentDomainEvent : IDomainEvent, IMapToApiEvent
{
    protected ProjectProvisionedForEphemeralEnvironmentDomainEvent()
    {
    }

    public ProjectProvisionedForEphemeralEnvironmentDomainEvent(EphemeralDeploymentEnvironment environment, Project project, RunbookRunId provisioningRunbookRunId)
    {
        Environment = environment;
        Project = project;
        ProvisioningRunbookRunId = provisioningRunbookRunId;
    }

    [Required]
    public EphemeralDeploymentEnvironment Environment { get; }

    [Required]
    public Project Project { get; }

    /// <summary>
    /// Non-nullable here and set only by the public constructor, while the API event's matching
    /// property is nullable.
    /// </summary>
    public RunbookRunId ProvisioningRunbookRunId { get; }

    public IEvent ToApiEvent()
    {
        return new ProjectProvisionedForEphemeralEnvironmentEvent(
            Environment.Id.ToDeploymentEnvironmentId(),
            Project.Id.ToProjectId()
        )
        {
            ProvisioningRunbookRunId = ProvisioningRunbookRunId
        };
    }
}
