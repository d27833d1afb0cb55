/*
 * Reacts to a UserLoginSucceededEvent by posting one UserSignedInAnalyticsEvent to the analytics
 * service. The event is built from the event's user id and the injected clock's current UTC time.
 * Unlike the new-user handler, it reads nothing from storage, so it has no missing-user case. Any
 * exception, including cancellation, is logged as a warning and swallowed.
 */
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.Extensibility.Mediator;
using Serilog;
using Octopus.Time;

namespace Octopus.Core.Features.Users.Rules.WhenAUserLogsIn
{
    [Endpoint("MessageBusEndpoint")]
    public class SendTelemetryEventForLoggedInUser : IEventuallyHandleEvent<UserLoginSucceededEvent>
    {
        private readonly IAmplitudeAnalyticsService analyticsService;
        private readonly ILogger logger;
        private readonly IClock clock;

        public SendTelemetryEventForLoggedInUser(IAmplitudeAnalyticsService analyticsService,
            ILogger logger,
            IClock clock)
        {
            this.analyticsService = analyticsService;
            this.logger = logger;
            this.clock = clock;
        }

        public async Task Handle(UserLoginSucceededEvent e, CancellationToken cancellationToken)
        {
            try
            {
                // The time is taken when this handler runs rather than from the event, so it falls
                // at or after the login itself.
                var analyticsEvent = new UserSignedInAnalyticsEvent(e.UserId, clock.GetUtcTime());
                await analyticsService.PostBackendEvents(new[] { analyticsEvent }, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Failed to send telemetry event");
            }
        }
    }
}
