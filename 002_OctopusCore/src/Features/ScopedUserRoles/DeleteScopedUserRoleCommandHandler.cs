/*
 * Deletes a scoped user role by id and then publishes a deletion event carrying the removed role's
 * space id and id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ScopedUserRoles.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Users.Events;
using Octopus.Core.Model.Permissions;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ScopedUserRoles
{
    public class DeleteScopedUserRoleCommandHandler : IHandleCommand<DeleteScopedUserRoleCommand, DeleteScopedUserRoleResponse>
    {
        readonly IDocumentStore<ScopedUserRole, string> scopedUserRoleDocumentStore;
        readonly IDomainEventBroker domainEventBroker;

        public DeleteScopedUserRoleCommandHandler(
            IDocumentStore<ScopedUserRole, string> scopedUserRoleDocumentStore,
            IDomainEventBroker domainEventBroker)
        {
            this.scopedUserRoleDocumentStore = scopedUserRoleDocumentStore;
            this.domainEventBroker = domainEventBroker;
        }

        public async Task<DeleteScopedUserRoleResponse> Handle(DeleteScopedUserRoleCommand command, CancellationToken cancellationToken)
        {
            // Loads the document first so that its space id and id are still available for the
            // event after removal.
            var scopedRoleToDelete = await scopedUserRoleDocumentStore.GetAsync(command.Id.Value, cancellationToken);

            await scopedUserRoleDocumentStore.Remove(scopedRoleToDelete, cancellationToken, true);
            // Published only after Remove completes; the event values come from the document
            // loaded above, not from the store.
            await domainEventBroker.Publish(new ScopedUserRoleDeletedDomainEvent(scopedRoleToDelete.SpaceId, scopedRoleToDelete.Id.ToScopedUserRoleId()), cancellationToken);

            return new DeleteScopedUserRoleResponse();
        }
    }
}
