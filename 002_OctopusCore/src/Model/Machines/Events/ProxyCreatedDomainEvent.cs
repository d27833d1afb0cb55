/*
 * Raised when a proxy is created; it keeps the proxy and maps to the API created event with the
 * proxy's space id and id.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Resources.Proxies.Events;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Proxies;

namespace Octopus.Core.Model.Machines.Events;

public class ProxyCreatedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public ProxyCreatedDomainEvent(Proxy proxy)
    {
        Proxy = proxy;
    }

    public Proxy Proxy { get; }

    public IEvent ToApiEvent()
        => new ProxyCreatedEvent(Proxy.SpaceId, Proxy.Id.ToProxyId());
}
