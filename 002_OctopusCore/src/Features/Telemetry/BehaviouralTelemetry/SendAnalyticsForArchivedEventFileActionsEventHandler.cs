/*
 * Maps archived event file access events to Amplitude analytics events. A download or a delete
 * each becomes one ArchivedEventFileAccessedAnalyticsEvent with its own event name, copied file
 * details and the current UTC time. Any other event type is ignored. All failures are logged as
 * warnings.
 */
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.EventRetention.MessageContracts.Events;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;
using Serilog;
using Octopus.Core.Util;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

[Endpoint("MessageBusEndpoint")]
public class SendAnalyticsForArchivedEventFileActionsEventHandler :
    IEventuallyHandleEvent<ArchivedEventFileAccessedEvent>
{
    readonly IAmplitudeAnalyticsService analyticsService;
    readonly ILogger logger;
    readonly IClock clock;

    public SendAnalyticsForArchivedEventFileActionsEventHandler(IAmplitudeAnalyticsService analyticsService,
        ILogger logger,
        IClock clock)
    {
        this.analyticsService = analyticsService;
        this.logger = logger;
        this.clock = clock;
    }

    public async Task Handle(ArchivedEventFileAccessedEvent archivedEventFileAccessedEvent, CancellationToken cancellationToken)
    {
        try
        {
            // The variable is definitely assigned on every path that reaches the post, because the
            // default case returns.
            BehaviouralAnalyticsEvent analyticsEvent;
            // The event type picks the Amplitude event name. The download and delete branches
            // differ only in that string.
            switch (archivedEventFileAccessedEvent.EventType)
            {
                case ArchivedEventFileEventType.ArchivedEventFileDownloaded:
                    // clock.GetUtcTime() records when this handler ran. This is separate from the
                    // CreatedDate taken from the source event.
                    analyticsEvent = new ArchivedEventFileAccessedAnalyticsEvent("Archived Event File Downloaded",
                        archivedEventFileAccessedEvent.PerformedBy,
                        archivedEventFileAccessedEvent.FileName,
                        archivedEventFileAccessedEvent.CreatedDate,
                        archivedEventFileAccessedEvent.FileSize,
                        clock.GetUtcTime()
                    );
                    break;
                case ArchivedEventFileEventType.ArchivedEventFileDeleted:
                    analyticsEvent = new ArchivedEventFileAccessedAnalyticsEvent("Archived Event File Deleted",
                        archivedEventFileAccessedEvent.PerformedBy,
                        archivedEventFileAccessedEvent.FileName,
                        archivedEventFileAccessedEvent.CreatedDate,
                        archivedEventFileAccessedEvent.FileSize,
                        clock.GetUtcTime()
                    );
                    break;
                default:
                    // Any event type other than download or delete returns without posting
                    // anything.
                    return;
            }
            // The single event is wrapped in a one-element array, because PostBackendEvents takes
            // a collection of events.
            await analyticsService.PostBackendEvents(new[] { analyticsEvent }, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "Failed to send telemetry event");
        }
    }
}
