/*
 * Reacts to a ProjectTriggerModifiedEvent by building analytics events from it with the injected
 * builder and posting them through the Amplitude analytics service. The class is bound to the
 * endpoint named MessageBusEndpoint. Build must finish before PostBackendEvents, because its
 * output is what gets posted.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Resources.Triggers.Events;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.ProjectTriggers.Rules.WhenAProjectTriggerIsModified
{
    [Endpoint("MessageBusEndpoint")]
    public class SendAnalyticsForModifiedProjectTrigger : IEventuallyHandleEvent<ProjectTriggerModifiedEvent>
    {
        readonly IBuildAnalyticsEvents<ProjectTriggerModifiedEvent, ProjectTriggerModifiedAnalyticsEvent> projectTriggerModifiedEventsBuilder;
        readonly IAmplitudeAnalyticsService analyticsService;
        readonly ILogger logger;

        public SendAnalyticsForModifiedProjectTrigger(
            IBuildAnalyticsEvents<ProjectTriggerModifiedEvent, ProjectTriggerModifiedAnalyticsEvent> projectTriggerModifiedEventsBuilder,
            IAmplitudeAnalyticsService analyticsService,
            ILogger logger)
        {
            this.projectTriggerModifiedEventsBuilder = projectTriggerModifiedEventsBuilder;
            this.analyticsService = analyticsService;
            this.logger = logger;
        }

        public async Task Handle(ProjectTriggerModifiedEvent source, CancellationToken cancellationToken)
        {
            // Any exception from building or posting, a cancellation included, is caught and
            // logged as a warning, so a telemetry failure does not escape this handler.
            try
            {
                var events = await projectTriggerModifiedEventsBuilder.Build(source, cancellationToken);
                await analyticsService.PostBackendEvents(events, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Failed to send telemetry event");
            }
        }
    }
}
