/*
 * Deletes a user while holding a named cluster-wide mutex, then publishes a UserDeletedDomainEvent
 * with the removed user's id. The lock, fetch, removal and publish run in that order within one
 * call.
 */
using Octopus.Core.Extensions;
using CalvaDor.Extensibility.Mediator;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Users.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Threading;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users
{
    public class DeleteUserCommandHandler : IHandleCommand<DeleteUserCommand, DeleteUserResponse>
    {
        private readonly IDocumentStore<User, UserId> userStore;
        private readonly IDomainEventBroker domainEventBroker;
        private readonly INonThrottledClusterWideMutex mutex;
        /// <summary>
        /// The mutex handle is added to this collection instead of being disposed inside Handle, so
        /// the lock lasts as long as the collection does.
        /// </summary>
        private readonly DisposableCollection disposables;

        public DeleteUserCommandHandler(IDocumentStore<User, UserId> userStore,
            IDomainEventBroker domainEventBroker,
            INonThrottledClusterWideMutex mutex,
            DisposableCollection disposables)
        {
            this.userStore = userStore;
            this.domainEventBroker = domainEventBroker;
            this.mutex = mutex;
            this.disposables = disposables;
        }

        public async Task<DeleteUserResponse> Handle(DeleteUserCommand command, CancellationToken cancellationToken)
        {
            // Taken first so the delete does not interleave with other work that acquires the same
            // named lock.
            disposables.Add(await mutex.Acquire("UserAndTeamCreationAndModification", cancellationToken));

            var user = await userStore.GetAsync(command.Id, cancellationToken);

            await userStore.Remove(user, cancellationToken, true);

            // Published after the remove call returns, using the id of the loaded user.
            await domainEventBroker.Publish(new UserDeletedDomainEvent(user.Id), cancellationToken);

            return new DeleteUserResponse();
        }
    }
}
