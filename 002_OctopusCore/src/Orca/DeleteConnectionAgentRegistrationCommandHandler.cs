/*
 * Handles a command that deletes the connection agent registration matching the command's
 * AgentIdValue. It looks the registration up through the store's query, throws
 * EntityNotFoundException when nothing matches, removes the match, and returns an empty response
 * object to show success.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Orca;
using Octopus.Core.Orca.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Orca
{
    public class DeleteConnectionAgentRegistrationCommandHandler : IHandleCommand<DeleteConnectionAgentRegistrationCommand, DeleteConnectionAgentRegistrationResponse>
    {
        readonly ILogger logger;
        readonly IDocumentStore<ConnectionAgentRegistration, ConnectionAgentRegistrationId> connectionAgentStore;

        public DeleteConnectionAgentRegistrationCommandHandler(
            ILogger logger,
            IDocumentStore<ConnectionAgentRegistration, ConnectionAgentRegistrationId> connectionAgentStore)
        {
            this.logger = logger;
            this.connectionAgentStore = connectionAgentStore;
        }

        public async Task<DeleteConnectionAgentRegistrationResponse> Handle(DeleteConnectionAgentRegistrationCommand command, CancellationToken cancellationToken)
        {
            logger.Information("Deleting connection agent registration with AgentId: {AgentId}", command.AgentIdValue);

            // SingleOrDefaultAsync returns null when no row matches, and it throws instead of
            // picking one if more than one row has this AgentIdValue.
            var connectionAgentRegistration = await connectionAgentStore
                .Query()
                .Where(a => a.AgentIdValue == command.AgentIdValue)
                .SingleOrDefaultAsync(cancellationToken);

            // A missing registration is reported as an error rather than treated as an
            // already-completed delete, so deleting the same agent id twice fails the second time.
            if (connectionAgentRegistration == null)
            {
                throw new EntityNotFoundException($"Connection agent with AgentId '{command.AgentIdValue}' not found");
            }

            await connectionAgentStore.Remove(connectionAgentRegistration, cancellationToken, true);

            return new DeleteConnectionAgentRegistrationResponse();
        }
    }
}
