/*
 * Deletes a team by id. It loads the stored team, removes it, then publishes
 * TeamDeletedDomainEvent through the domain event broker and returns an empty response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Users.Events;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.Features.Teams
{
    public class DeleteTeamCommandHandler : IHandleCommand<DeleteTeamCommand, DeleteTeamResponse>
    {
        private readonly IDocumentStore<Model.Users.Team, string> teamDocumentStore;
        private readonly IDomainEventBroker domainEventBroker;

        public DeleteTeamCommandHandler(IDocumentStore<Model.Users.Team, string> teamDocumentStore, IDomainEventBroker domainEventBroker)
        {
            this.teamDocumentStore = teamDocumentStore;
            this.domainEventBroker = domainEventBroker;
        }

        public async Task<DeleteTeamResponse> Handle(DeleteTeamCommand command, CancellationToken cancellationToken)
        {
            // The model is loaded first because Remove takes the model itself and the event needs
            // its SpaceId.
            var model = await teamDocumentStore.GetAsync(command.Id.Value, cancellationToken);
            
            await teamDocumentStore.Remove(model, cancellationToken);

            // The event is raised only after Remove completes, pairing the command's id with the
            // space read from the loaded model.
            await domainEventBroker.Publish(new TeamDeletedDomainEvent(model.SpaceId, command.Id), cancellationToken);
            return new DeleteTeamResponse();
        }
    }
}
