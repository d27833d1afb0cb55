/*
 * Domain event holding the full ephemeral environment and project whose deprovisioning was marked
 * successful, and converting itself into the matching message contract event that carries only
 * their ids. ToApiEvent maps each model id through the id mapping extensions, so the model objects
 * themselves do not reach the API event.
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

public class ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentDomainEvent : IDomainEvent, IMapToApiEvent
{
    protected ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentDomainEvent()
    {
    }

    public ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentDomainEvent(EphemeralDeploymentEnvironment environment, Project project)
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
        return new ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent(
            Environment.Id.ToDeploymentEnvironmentId(),
            Project.Id.ToProjectId()
        );
    }
}
