/*
 * Carries a deleted ArgoCDApplication as a domain event, and through ToApiEvent turns it into the
 * outward ArgoCDApplicationDeletedEventV2.
 */
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Kubernetes.ArgoCD.Events;

public class ArgoCDApplicationDeletedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public ArgoCDApplicationDeletedDomainEvent(ArgoCDApplication application)
    {
        Application = application;
    }

    public ArgoCDApplication Application { get; }

    public IEvent ToApiEvent()
    {
        // The outward event carries only the space id and the application id, not the application
        // object.
        return new ArgoCDApplicationDeletedEventV2(Application.SpaceId, Application.Id);
    }
}
