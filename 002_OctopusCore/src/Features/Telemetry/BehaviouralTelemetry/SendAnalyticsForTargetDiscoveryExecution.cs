/*
 * Reports each target discovery run to the Amplitude service. The handler builds the analytics
 * event itself rather than through an injected builder, copying fields from the source event and
 * stamping the current UTC time from the clock. The single event is posted as a one-element
 * collection, and failures are logged as warnings.
 */
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Resources.Machines.Events;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;
using Serilog;
using Octopus.Core.Util;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

[Endpoint("MessageBusEndpoint")]
public class SendAnalyticsForTargetDiscoveryExecution : IEventuallyHandleEvent<TargetDiscoveryExecutedEvent>
{
    readonly IAmplitudeAnalyticsService analyticsService;
    readonly ILogger logger;
    readonly IClock clock;

    public SendAnalyticsForTargetDiscoveryExecution(IAmplitudeAnalyticsService analyticsService, ILogger logger, IClock clock)
    {
        this.analyticsService = analyticsService;
        this.logger = logger;
        this.clock = clock;
    }

    public async Task Handle(TargetDiscoveryExecutedEvent source, CancellationToken cancellationToken)
    {
        try
        {
            var analyticsEvent = CreateAnalyticsEvent(source);
            // The collection expression wraps the single event into a one-element collection,
            // because PostBackendEvents takes several events.
            await analyticsService.PostBackendEvents([analyticsEvent], cancellationToken);
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "Failed to send telemetry event");
        }
    }

    /// <summary>
    /// Copies five fields unchanged from the source event and adds the handling time from the
    /// injected clock. It does no lookups, so its only dependency is the clock.
    /// </summary>
    TargetDiscoveryExecutedAnalyticsEvent CreateAnalyticsEvent(TargetDiscoveryExecutedEvent source)
    {
        return new TargetDiscoveryExecutedAnalyticsEvent(
            source.DeploymentTargetType,
            source.StepType,
            source.CloudProvider,
            source.AuthenticationMethod,
            source.PerformedBy,
            clock.GetUtcTime());
    }
}
