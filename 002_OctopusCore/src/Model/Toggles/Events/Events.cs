/*
 * Domain events raised when a feature toggle is created or modified. Each one maps to its API
 * event, which carries the toggle's space id, id and project id.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.FeatureToggles.Events;

namespace Octopus.Core.Model.FeatureToggles.Events;

public class FeatureCreatedDomainEvent(FeatureToggle feature) : IDomainEvent, IMapToApiEvent
{
    public FeatureToggle Feature { get; } = feature;

    /// <summary>
    /// Builds the outward event from the toggle's values at the time of the call, not at the time
    /// the domain event was created.
    /// </summary>
    public IEvent ToApiEvent()
    {
        return new FeatureCreatedEvent(Feature.SpaceId, Feature.Id, Feature.ProjectId);
    }
}

public class FeatureModifiedDomainEvent(FeatureToggle feature) : IDomainEvent, IMapToApiEvent
{
    public FeatureToggle Feature { get; } = feature;

    public IEvent ToApiEvent()
    {
        return new FeatureModifiedEvent(Feature.SpaceId, Feature.Id, Feature.ProjectId);
    }
}
