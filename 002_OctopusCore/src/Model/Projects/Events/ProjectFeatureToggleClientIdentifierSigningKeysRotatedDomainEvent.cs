/*
 * Domain event carrying a Project whose feature toggle client identifier signing keys were
 * rotated. It maps to an API event holding the project's space id and ProjectId.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Resources.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Projects.Events;

public class ProjectFeatureToggleClientIdentifierSigningKeysRotatedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public ProjectFeatureToggleClientIdentifierSigningKeysRotatedDomainEvent(Project project)
    {
        Project = project;
    }

    public Project Project { get; }

    public IEvent ToApiEvent()
    {
        return new Core.Features.Projects.MessageContracts.ProjectFeatureToggleClientIdentifierSigningKeysRotatedEvent(Project.SpaceId, Project.Id.ToProjectId());
    }
}
