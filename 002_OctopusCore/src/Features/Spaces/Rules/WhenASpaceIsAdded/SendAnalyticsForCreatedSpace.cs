/*
 * Sends behavioural analytics when a space is added, running as an eventual handler on the message
 * bus endpoint. Events performed by the system user are skipped. For all others, the builder turns
 * the event into analytics events, which are then posted to the analytics service. Any failure is
 * logged as a warning and swallowed, so telemetry never makes the handler fail.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Spaces.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources.Spaces.Events;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.Spaces.Rules.WhenASpaceIsAdded
{
    [Endpoint("MessageBusEndpoint")]
    public class SendAnalyticsForCreatedSpace : IEventuallyHandleEvent<SpaceAddedEvent>
    {
        readonly IAmplitudeAnalyticsService analyticsService;
        readonly IBuildAnalyticsEvents<SpaceAddedEvent, SpaceAddedAnalyticsEvent> analyticsEventsBuilder;
        readonly ILogger logger;

        public SendAnalyticsForCreatedSpace(IAmplitudeAnalyticsService analyticsService, IBuildAnalyticsEvents<SpaceAddedEvent, SpaceAddedAnalyticsEvent> analyticsEventsBuilder, ILogger logger)
        {
            this.analyticsService = analyticsService;
            this.analyticsEventsBuilder = analyticsEventsBuilder;
            this.logger = logger;
        }

        public async Task Handle(SpaceAddedEvent @event, CancellationToken cancellationToken)
        {
            try
            {
                if (@event.PerformedBy == User.SystemUserId)
                {
                    // the system user is not a real user and should not be tracked
                    return;
                }

                // The build is asynchronous and cancellable, and the same token is passed to the
                // post below.
                var analyticsEvents = await analyticsEventsBuilder.Build(@event, cancellationToken);

                await analyticsService.PostBackendEvents(analyticsEvents, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Failed to send telemetry event");
            }
        }
    }
}
