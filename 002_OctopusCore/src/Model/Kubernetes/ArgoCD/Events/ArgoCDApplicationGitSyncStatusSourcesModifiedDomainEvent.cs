/*
 * Wraps an ArgoCDApplication whose Git sync status sources changed as a domain event, and maps it
 * for the API to ArgoCDApplicationGitSyncStatusSourcesModifiedEventV1.
 */
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Kubernetes.ArgoCD.Events;

public class ArgoCDApplicationGitSyncStatusSourcesModifiedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public ArgoCDApplicationGitSyncStatusSourcesModifiedDomainEvent(ArgoCDApplication application)
    {
        Application = application;
    }

    public ArgoCDApplication Application { get; }

    public IEvent ToApiEvent()
    {
        // Only the space id and the application id are passed on to the API event.
        return new ArgoCDApplicationGitSyncStatusSourcesModifiedEventV1(Application.SpaceId, Application.Id);
    }
}
