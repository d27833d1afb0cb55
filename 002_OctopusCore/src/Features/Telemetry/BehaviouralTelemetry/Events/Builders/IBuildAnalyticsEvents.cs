/*
 * Builds a list of analytics events, possibly empty, from one source event. TEvent is
 * contravariant, so a builder for a base event type can be used where one for a derived type is
 * needed.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;

public interface IBuildAnalyticsEvents<in TEvent, TAnalyticsEvent>
    where TEvent : IEvent
    where TAnalyticsEvent : BehaviouralAnalyticsEvent
{
    Task<IReadOnlyList<TAnalyticsEvent>> Build(TEvent source, CancellationToken cancellationToken);
}
