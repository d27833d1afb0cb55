/*
 * Handles a command that registers a connection agent, keyed by the agent's AgentIdValue and
 * carrying its public key. It logs who made the request, rejects the command if any stored
 * registration already has the same AgentIdValue, and then allocates a store id and adds the new
 * registration. It returns the stored entity converted to its resource form.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Orca;
using Octopus.Core.Model.Users;
using Octopus.Core.Orca.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Orca
{
    public class CreateConnectionAgentRegistrationCommandHandler : IHandleCommand<CreateConnectionAgentRegistrationCommand, ConnectionAgentRegistrationResource>
    {
        readonly ILogger logger;
        readonly IDocumentStore<ConnectionAgentRegistration, ConnectionAgentRegistrationId> connectionAgentStore;
        readonly IOctopusPrincipalInternal octopusPrincipal;

        public CreateConnectionAgentRegistrationCommandHandler(
            ILogger logger,
            IDocumentStore<ConnectionAgentRegistration, ConnectionAgentRegistrationId> connectionAgentStore,
            IOctopusPrincipalInternal octopusPrincipal)
        {
            this.logger = logger;
            this.connectionAgentStore = connectionAgentStore;
            this.octopusPrincipal = octopusPrincipal;
        }

        public async Task<ConnectionAgentRegistrationResource> Handle(
            CreateConnectionAgentRegistrationCommand command,
            CancellationToken cancellationToken)
        {
            // The user id comes from the injected principal, not from the command, so the log
            // records whoever is calling.
            logger.Information(
                "Connection agent registration received for AgentId: {AgentId} by User: {UserId}",
                command.AgentIdValue,
                octopusPrincipal.Id);

            // Duplicates are judged by AgentIdValue alone; a second command with the same agent id
            // but a different public key is still rejected with a ConflictException.
            if (await connectionAgentStore
                    .Query()
                    .Where(r => r.AgentIdValue == command.AgentIdValue)
                    .AnyAsync(cancellationToken))
            {
                throw new ConflictException($"A connection agent with AgentId '{command.AgentIdValue}' is already registered.");
            }

            // The id is allocated only after the duplicate check passes, so a rejected command
            // never asks the store for an id.
            var id = await connectionAgentStore.AllocateId(cancellationToken);

            var connectionAgentRegistration = new ConnectionAgentRegistration(id, command.AgentIdValue, command.PublicKey);

            await connectionAgentStore.Add(connectionAgentRegistration, cancellationToken);

            // The resource is built from the in-memory object that was just added, not read back
            // from the store.
            return ConnectionAgentRegistrationResource.From(connectionAgentRegistration);
        }
    }
}
