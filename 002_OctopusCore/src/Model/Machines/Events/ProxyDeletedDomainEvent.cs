/*
 * Raised when a proxy is deleted; it keeps only the space id and proxy id, not the proxy object,
 * and passes both unchanged to the API deleted event.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Resources.Proxies.Events;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Proxies;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Machines.Events;

public class ProxyDeletedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public ProxyDeletedDomainEvent(SpaceId spaceId, ProxyId proxyId)
    {
        SpaceId = spaceId;
        ProxyId = proxyId;
    }

    public SpaceId SpaceId { get; }
    public ProxyId ProxyId { get; }

    public IEvent ToApiEvent()
        => new ProxyDeletedEvent(SpaceId, ProxyId);
}
