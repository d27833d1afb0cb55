/*
 * Deletes a user role: it loads the role by the command's id, removes it from the store, then
 * publishes a UserRoleDeletedDomainEvent through the domain event broker and returns an empty
 * response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.UserRoles.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Users.Events;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.UserRoles
{
    public class DeleteUserRoleCommandHandler : IHandleCommand<DeleteUserRoleCommand, DeleteUserRoleResponse>
    {
        readonly IDocumentStore<UserRole, string> userRoleDocumentStore;
        readonly IDomainEventBroker domainEventBroker;

        public DeleteUserRoleCommandHandler(IDocumentStore<UserRole, string> userRoleDocumentStore,
            IDomainEventBroker domainEventBroker)
        {
            this.userRoleDocumentStore = userRoleDocumentStore;
            this.domainEventBroker = domainEventBroker;
        }

        public async Task<DeleteUserRoleResponse> Handle(DeleteUserRoleCommand command, CancellationToken cancellationToken)
        {
            var userRole = await userRoleDocumentStore.GetAsync(command.Id.Value, cancellationToken);
            await userRoleDocumentStore.Remove(userRole, cancellationToken, true);
            // The removal has already completed when the event is published, and the event's id
            // comes from the loaded role's Id converted with ToUserRoleId, not from the command.
            await domainEventBroker.Publish(new UserRoleDeletedDomainEvent(userRole.Id.ToUserRoleId()), cancellationToken);

            return new DeleteUserRoleResponse();
        }
    }
}
