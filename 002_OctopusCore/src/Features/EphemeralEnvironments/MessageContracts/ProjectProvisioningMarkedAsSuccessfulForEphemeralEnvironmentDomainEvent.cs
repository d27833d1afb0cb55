/*
 * Domain event holding the ephemeral environment and project whose provisioning was marked
 * successful, and converting itself into the message contract event that carries only their ids.
 * Unlike the provisioned and failed events, it keeps no runbook run id, so only the two ids reach
 * the API event.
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

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

public class ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentDomainEvent : IDomainEvent, IMapToApiEvent
{
    protected ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentDomainEvent()
    {
    }

    public ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentDomainEvent(EphemeralDeploymentEnvironment environment, Project project)
    {
        Environment = environment;
        Project = project;
    }

    [Required]
    public EphemeralDeploymentEnvironment Environment { get; }

    [Required]
    public Project Project { get; }

    /// <summary>
    /// Reads the Id of both Environment and Project directly, so both must be non-null when this is
    /// called.
    /// </summary>
    public IEvent ToApiEvent()
    {
        return new ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent(
            Environment.Id.ToDeploymentEnvironmentId(),
            Project.Id.ToProjectId()
        );
    }
}
