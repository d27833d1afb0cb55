/*
 * Reports every ReleaseCreatedEventV2 to the Amplitude analytics service. It builds the analytics
 * payload with the injected builder and posts it. Unlike the Kubernetes handlers there is no
 * filter, and any failure is logged as a warning and swallowed.
 */
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Resources.Releases.Events;
using CalvaDor.Extensibility.Mediator;
using Serilog;
using Octopus.Core.Util;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

[Endpoint("MessageBusEndpoint")]
public class ReleaseCreatedEventHandler : IEventuallyHandleEvent<ReleaseCreatedEventV2>
{
    readonly IBuildAnalyticsEvents<ReleaseCreatedEventV2, ReleaseCreatedAnalyticsEvent> releaseCreatedEventsBuilder;
    readonly IAmplitudeAnalyticsService analyticsService;
    readonly ILogger logger;

    public ReleaseCreatedEventHandler(
        IBuildAnalyticsEvents<ReleaseCreatedEventV2, ReleaseCreatedAnalyticsEvent> releaseCreatedEventsBuilder,
        IAmplitudeAnalyticsService analyticsService, ILogger logger)
    {
        this.releaseCreatedEventsBuilder = releaseCreatedEventsBuilder;
        this.analyticsService = analyticsService;
        this.logger = logger;
    }

    public async Task Handle(ReleaseCreatedEventV2 source, CancellationToken cancellationToken)
    {
        try
        {
            // Every release-created event goes through the builder. There is no early return, so
            // all releases produce a post attempt.
            var analyticsEvent = await releaseCreatedEventsBuilder.Build(source, cancellationToken);
            await analyticsService.PostBackendEvents(analyticsEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            // Because the exception is swallowed, a failed release telemetry post leaves the
            // message treated as handled.
            logger.Warning(ex, "Failed to send telemetry event");
        }
    }
}
