/*
 * Wraps a newly registered ArgoCDGateway as a domain event, and maps it for the API to
 * ArgoCDGatewayRegisteredEventV1.
 */
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Kubernetes.ArgoCD.Events;

public class ArgoCDGatewayRegisteredDomainEvent : IDomainEvent, IMapToApiEvent
{
    public ArgoCDGatewayRegisteredDomainEvent(ArgoCDGateway gateway)
    {
        Gateway = gateway;
    }

    public ArgoCDGateway Gateway { get; }

    public IEvent ToApiEvent()
    {
        // Only the gateway's space id and id go into the outward event.
        return new ArgoCDGatewayRegisteredEventV1(Gateway.SpaceId, Gateway.Id);
    }
}
