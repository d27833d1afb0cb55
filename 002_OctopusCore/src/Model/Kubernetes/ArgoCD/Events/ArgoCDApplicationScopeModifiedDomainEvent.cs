/*
 * Pairs an ArgoCDApplication with the scoping ids now out of scope. It implements only
 * IDomainEvent, so it has no API event mapping.
 */
using Octopus.Core.Infrastructure.DomainEvents;

namespace Octopus.Core.Model.Kubernetes.ArgoCD.Events;

public class ArgoCDApplicationScopeModifiedDomainEvent : IDomainEvent
{
    public ArgoCDApplicationScopeModifiedDomainEvent(ArgoCDApplication application, ArgoCDApplicationScopingIds[] outOfScopeIds)
    {
        Application = application;
        // The array is kept by reference, so later changes to the caller's array show through
        // OutOfScopeIds.
        OutOfScopeIds = outOfScopeIds;
    }

    public ArgoCDApplication Application { get; }
    public ArgoCDApplicationScopingIds[] OutOfScopeIds { get; }
}
