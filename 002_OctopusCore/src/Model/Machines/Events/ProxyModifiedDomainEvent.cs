/*
 * Raised when a proxy changes; it keeps the proxy and maps to the API modified event, built from
 * the proxy's space id and its id converted to a proxy id.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Resources.Proxies.Events;
using Octopus.Core.Resources.Proxies.Events;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Proxies;

namespace Octopus.Core.Model.Machines.Events;

public class ProxyModifiedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public ProxyModifiedDomainEvent(Proxy proxy)
    {
        Proxy = proxy;
    }

    public Proxy Proxy { get; }

    public IEvent ToApiEvent()
        => new ProxyModifiedEvent(Proxy.SpaceId, Proxy.Id.ToProxyId());
}
