/*
 * Reacts to a release deletion domain event by storing a Deleted audit event that names the
 * project and the release version. If the project can no longer be found, it returns without
 * recording anything.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Releases.DomainEvents;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Releases.WhenAReleaseIsDeletedById
{
    public class ThenAnAuditEventIsCreated : IHandleDomainEvent<ReleaseDeletedDomainEvent>
    {
        private readonly IDocumentStore<Project, string> projectStore;
        private readonly IEventStore eventStore;

        public ThenAnAuditEventIsCreated(IDocumentStore<Project, string> projectStore, IEventStore eventStore)
        {
            this.projectStore = projectStore;
            this.eventStore = eventStore;
        }

        public async Task Handle(ReleaseDeletedDomainEvent e, CancellationToken cancellationToken)
        {
            var project = await projectStore.GetOrNullAsync(e.Release.ProjectId.Value, cancellationToken);
            if(project == null)
                return;

            // The space id and the model the entry is tied to both come from the deleted release
            // carried by the event.
            var eventBuilder = Event.Build(EventCategory.Deleted, e.Release.SpaceId)
                .AppendReference(project.Name, project.Id)
                .Append(" release ")
                .AppendReference(e.Release.Version, e.Release.Id)
                .Append(" was deleted")
                .ForModel(e.Release);

            await eventStore.StoreAsync<Release, ReleaseId>(eventBuilder, cancellationToken);
        }
    }
}
