/*
 * Domain event carrying the id of a project whose name changed; ToApiEvent maps it to a
 * ProjectNameChangedEvent with the same id, and ProjectId is marked Required for validation.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects
{
    public class ProjectNameChangedDomainEvent : IDomainEvent, IMapToApiEvent
    {
        public ProjectNameChangedDomainEvent(ProjectId projectId)
        {
            ProjectId = projectId;
        }

        [Required]
        public ProjectId ProjectId { get; }
        
        public IEvent ToApiEvent() => new ProjectNameChangedEvent(ProjectId);
    }
}
