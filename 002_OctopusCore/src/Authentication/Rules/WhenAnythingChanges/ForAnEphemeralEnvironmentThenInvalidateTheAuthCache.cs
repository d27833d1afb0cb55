/*
 * Clears the auth cache through the cache invalidator when an ephemeral environment is created. It
 * handles creation events only.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Infrastructure.DomainEvents;

namespace Octopus.Core.Authentication.Rules.WhenAnythingChanges;

public class ForAnEphemeralEnvironmentThenInvalidateTheAuthCache(IAuthCache authCache, ICacheInvalidator cacheInvalidator) : IHandleDomainEvent<EphemeralEnvironmentCreatedDomainEvent>
{
    /// <summary>
    /// The event's details are not used; the cache is invalidated as a whole.
    /// </summary>
    public async Task Handle(EphemeralEnvironmentCreatedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await cacheInvalidator.Invalidate(authCache, cancellationToken);
    }
}
