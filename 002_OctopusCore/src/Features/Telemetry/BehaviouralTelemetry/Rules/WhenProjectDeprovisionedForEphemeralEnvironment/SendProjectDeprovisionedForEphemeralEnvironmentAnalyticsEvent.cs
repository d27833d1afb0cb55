/*
 * Handles the event for a project deprovisioned from an ephemeral environment by sending matching
 * analytics. The builder first turns the message into analytics events, and the analytics service
 * then posts them as backend events. Any exception from either step, including cancellation, is
 * caught and logged as a warning, so analytics failures never surface to whatever delivers the
 * message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Rules.WhenProjectDeprovisionedForEphemeralEnvironment
{
    [Endpoint("MessageBusEndpoint")]
    public class SendProjectDeprovisionedForEphemeralEnvironmentAnalyticsEvent : IEventuallyHandleEvent<ProjectDeprovisionedForEphemeralEnvironmentEvent>
    {
        /// <summary>
        /// Converts the deprovisioning message into the analytics event type that the service
        /// posts.
        /// </summary>
        private readonly IBuildAnalyticsEvents<ProjectDeprovisionedForEphemeralEnvironmentEvent, ProjectDeprovisionedForEphemeralEnvironmentAnalyticsEvent> analyticsEventBuilder;
        private readonly IAmplitudeAnalyticsService analyticsService;
        private readonly ILogger logger;

        public SendProjectDeprovisionedForEphemeralEnvironmentAnalyticsEvent(IBuildAnalyticsEvents<ProjectDeprovisionedForEphemeralEnvironmentEvent, ProjectDeprovisionedForEphemeralEnvironmentAnalyticsEvent> analyticsEventBuilder, IAmplitudeAnalyticsService analyticsService, ILogger logger)
        {
            this.analyticsEventBuilder = analyticsEventBuilder;
            this.analyticsService = analyticsService;
            this.logger = logger;
        }

        /// <summary>
        /// Completes normally even when building or posting fails, because the whole body sits
        /// inside a catch-all.
        /// </summary>
        public async Task Handle(ProjectDeprovisionedForEphemeralEnvironmentEvent message, CancellationToken cancellationToken)
        {
            try
            {
                // Must finish before posting, since the service takes the built events as its
                // input.
                var events = await analyticsEventBuilder.Build(message, cancellationToken);
                await analyticsService.PostBackendEvents(
                                                         events,
                                                         cancellationToken);
            }
            catch (Exception ex)
            {
                // Logged as a warning with the environment and project ids as structured
                // properties, so a failed send can be traced to its deprovisioning without
                // rethrowing.
                logger.Warning(
                               ex,
                               "Failed to send analytics for ProjectDeprovisionedForEphemeralEnvironmentEvent EnvironmentId={EnvironmentId} ProjectId={ProjectId}",
                               message.EnvironmentId,
                               message.ProjectId);
            }
        }
    }
}
