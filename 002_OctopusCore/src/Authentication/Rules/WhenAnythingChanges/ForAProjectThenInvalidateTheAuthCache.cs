/*
 * Clears the auth cache through the cache invalidator whenever a project is created or modified.
 * Both handlers ignore the event's contents.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Projects.Events;

namespace Octopus.Core.Authentication.Rules.WhenAnythingChanges;

public class ForAProjectThenInvalidateTheAuthCache(IAuthCache authCache, ICacheInvalidator cacheInvalidator) : IHandleDomainEvent<ProjectCreatedDomainEvent>,
    IHandleDomainEvent<ProjectModifiedDomainEvent>
{
    /// <summary>
    /// The handler finishes only once the invalidation task completes, and it passes the
    /// cancellation token through.
    /// </summary>
    public async Task Handle(ProjectCreatedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await cacheInvalidator.Invalidate(authCache, cancellationToken);
    }

    public async Task Handle(ProjectModifiedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await cacheInvalidator.Invalidate(authCache, cancellationToken);
    }
}
