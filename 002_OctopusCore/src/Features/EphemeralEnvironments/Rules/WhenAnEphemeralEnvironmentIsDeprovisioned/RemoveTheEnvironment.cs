/*
 * Handles the deprovisioned domain event by removing its ephemeral environment from the
 * environment document store.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.EphemeralEnvironments.Rules.WhenAnEphemeralEnvironmentIsDeprovisioned;

public class RemoveTheEnvironment(IDocumentStore<EphemeralDeploymentEnvironment, string> ephemeralEnvironmentDocumentStore) : IHandleDomainEvent<EphemeralEnvironmentDeprovisionedDomainEvent>
{
    public async Task Handle(EphemeralEnvironmentDeprovisionedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        // There is no try block here, so a failing Remove propagates to whoever dispatched the
        // event, unlike the analytics handlers, which log and continue.
        await ephemeralEnvironmentDocumentStore.Remove(
            domainEvent.EphemeralDeploymentEnvironment,
            cancellationToken,
            true
        );
    }
}
