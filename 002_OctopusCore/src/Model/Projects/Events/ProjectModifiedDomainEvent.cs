/*
 * Domain event carrying a modified Project. It maps to an API event with the project's space id
 * and the project id as a ProjectId.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Resources.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Projects.Events;

public class ProjectModifiedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public ProjectModifiedDomainEvent(Project project)
    {
        Project = project;
    }

    public Project Project { get; }
    
    public IEvent ToApiEvent()
    {
        return new Core.Features.Projects.MessageContracts.ProjectModifiedEvent(Project.SpaceId, Project.Id.ToProjectId());
    }
}
