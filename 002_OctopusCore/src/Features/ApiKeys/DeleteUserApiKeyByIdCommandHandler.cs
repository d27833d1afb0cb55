/*
 * Deletes one API key by id. It loads the key, confirms the key belongs to the user named in the
 * command, removes it, and then publishes an ApiKeyDeletedDomainEvent carrying the command's id.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ApiKeys.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Users.Events;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ApiKeys
{
    /// <summary>
    /// Admin-only endpoint for deleting a specific user's API Key.
    /// Not to be confused with <see cref="DeleteApiKeyCommandHandler"/>, which allows users to revoke their own API keys.
    /// </summary>
    public class DeleteUserApiKeyByIdCommandHandler : IHandleCommand<DeleteUserApiKeyByIdCommand, DeleteUserApiKeyByIdResponse>
    {
        readonly IDomainEventBroker domainEventBroker;
        readonly IDocumentStore<ApiKey, string> apiKeyDocumentStore;

        public DeleteUserApiKeyByIdCommandHandler(IDomainEventBroker domainEventBroker, IDocumentStore<ApiKey, string> apiKeyDocumentStore)
        {
            this.domainEventBroker = domainEventBroker;
            this.apiKeyDocumentStore = apiKeyDocumentStore;
        }

        public async Task<DeleteUserApiKeyByIdResponse> Handle(DeleteUserApiKeyByIdCommand command, CancellationToken cancellationToken)
        {
            var apiKey = await apiKeyDocumentStore.GetAsync(command.Id.Value, cancellationToken);

            // Comparing the stored owner with the command's UserId stops a valid key id from being
            // paired with another user's id to delete a key that user does not own.
            if (apiKey.UserId != command.UserId)
            {
                throw new DomainException("This ApiKey does not belong to the specified user.");
            }

            // Removal happens before publishing, so the event is raised only after the delete has
            // finished without throwing.
            await apiKeyDocumentStore.Remove(apiKey, cancellationToken);
            await domainEventBroker.Publish(new ApiKeyDeletedDomainEvent(command.Id), cancellationToken);

            return new DeleteUserApiKeyByIdResponse();
        }
    }
}
