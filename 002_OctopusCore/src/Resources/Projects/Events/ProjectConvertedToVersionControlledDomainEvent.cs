/*
 * Domain event for a project converted to version control; it maps to the public
 * ProjectConvertedToVersionControlledEvent.
 */
#nullable enable
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Resources.Projects.Events;

public class ProjectConvertedToVersionControlledDomainEvent : IDomainEvent, IMapToApiEvent
{
    public ProjectConvertedToVersionControlledDomainEvent(ProjectId projectId)
    {
        ProjectId = projectId;
    }

    [Required] public ProjectId ProjectId { get; }

    public IEvent ToApiEvent()
    {
        // The API event is built from the project id alone.
        return new ProjectConvertedToVersionControlledEvent(ProjectId);
    }
}
