/*
 * Domain event raised with a deleted Project. Its API form carries only the project id, and it is
 * published to the NServiceBus destination.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Resources.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Events;

namespace Octopus.Core.Model.Projects.Events;

public class ProjectDeletedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public ProjectDeletedDomainEvent(Project project)
    {
        Project = project;
    }

    public Project Project { get; }

    public IEvent ToApiEvent()
    {
        return new ProjectDeletedEvent(Project.Id.ToProjectId());
    }

    /// <summary>
    /// Selects NServiceBus as the message destination.
    /// </summary>
    public MessageDestination PublishTo() => MessageDestination.NServiceBus;
}
