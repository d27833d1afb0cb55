/*
 * Reacts to a UserCreatedEvent by loading the user by the event's id and posting one
 * UserCreatedAnalyticsEvent to the analytics service. The creation time is read from the stored
 * user, while the send time comes from the injected clock. A missing user ends the handler
 * quietly. Any exception is logged as a warning and swallowed, so a telemetry failure does not
 * fail the handling of the event.
 */
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;
using Serilog;
using Octopus.Time;

namespace Octopus.Core.Features.Users.Rules.WhenAUserIsCreated
{
    [Endpoint("MessageBusEndpoint")]
    public class SendTelemetryEventForNewUser : IEventuallyHandleEvent<UserCreatedEvent>
    {
        private readonly IAmplitudeAnalyticsService analyticsService;
        private readonly IDocumentStore<User, UserId> documentStore;
        private readonly ILogger logger;
        private readonly IClock clock;

        public SendTelemetryEventForNewUser(IAmplitudeAnalyticsService analyticsService,
            IDocumentStore<User, UserId> documentStore,
            ILogger logger,
            IClock clock)
        {
            this.analyticsService = analyticsService;
            this.documentStore = documentStore;
            this.logger = logger;
            this.clock = clock;
        }

        public async Task Handle(UserCreatedEvent e, CancellationToken cancellationToken)
        {
            try
            {
                var user = await documentStore.GetOrNullAsync(e.UserId, cancellationToken);
                if (user == null)
                {
                    // A user already gone by the time this runs gets no analytics event and no log
                    // entry.
                    return;
                }

                var analyticsEvent = new UserCreatedAnalyticsEvent(user.Created, user.Id, clock.GetUtcTime());
                await analyticsService.PostBackendEvents(new[] { analyticsEvent }, cancellationToken);
            }
            catch (Exception ex)
            {
                // Catching every exception, cancellation included, keeps a failed send from
                // surfacing as a failed handler.
                logger.Warning(ex, "Failed to send telemetry event");
            }
        }
    }
}
