/*
 * A domain event carrying only the id of a project whose slug changed; ToApiEvent turns it into
 * the matching API event with that same id.
 */
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects;

public class ProjectSlugChangedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public ProjectSlugChangedDomainEvent(ProjectId projectId)
    {
        ProjectId = projectId;
    }

    public ProjectId ProjectId { get; }

    public IEvent ToApiEvent()
        => new ProjectSlugChangedEvent(ProjectId);
}
