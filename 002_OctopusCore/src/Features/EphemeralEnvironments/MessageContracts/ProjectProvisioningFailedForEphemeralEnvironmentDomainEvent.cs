/*
 * Domain event recording that provisioning a project into an ephemeral environment failed. It
 * holds the full environment and project and the id of the failed provisioning runbook run.
 * ToApiEvent converts the model ids to contract ids for the message contract failure event and
 * copies the run id in through an initializer, since that event's constructor takes only the two
 * ids.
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

public class ProjectProvisioningFailedForEphemeralEnvironmentDomainEvent : IDomainEvent, IMapToApiEvent
{
    protected ProjectProvisioningFailedForEphemeralEnvironmentDomainEvent()
    {
    }

    public ProjectProvisioningFailedForEphemeralEnvironmentDomainEvent(EphemeralDeploymentEnvironment environment, Project project, RunbookRunId provisioningRunbookRunId)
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
    /// Set only by the public constructor; the protected constructor leaves it at its default
    /// value.
    /// </summary>
    public RunbookRunId ProvisioningRunbookRunId { get; }

    public IEvent ToApiEvent()
    {
        return new ProjectProvisioningFailedForEphemeralEnvironmentEvent(
            Environment.Id.ToDeploymentEnvironmentId(),
            Project.Id.ToProjectId()
        )
        {
            ProvisioningRunbookRunId = ProvisioningRunbookRunId
        };
    }
}
