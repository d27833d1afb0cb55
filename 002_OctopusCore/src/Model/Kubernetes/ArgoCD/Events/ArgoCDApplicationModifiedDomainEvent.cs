/*
 * Wraps a modified ArgoCDApplication as a domain event, and maps it for the API to
 * ArgoCDApplicationModifiedEventV1.
 */
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Kubernetes.ArgoCD.Events;

public class ArgoCDApplicationModifiedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public ArgoCDApplicationModifiedDomainEvent(ArgoCDApplication application)
    {
        Application = application;
    }

    public ArgoCDApplication Application { get; }

    public IEvent ToApiEvent()
    {
        // The outward event carries just the space id and the application id.
        return new ArgoCDApplicationModifiedEventV1(Application.SpaceId, Application.Id);
    }
}
