/*
 * Reacts to a ProjectTriggerCreatedEvent by building analytics events from it with the injected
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

namespace Octopus.Core.Features.ProjectTriggers.Rules.WhenAProjectTriggerIsCreated
{
    [Endpoint("MessageBusEndpoint")]
    public class SendAnalyticsForCreatedProjectTrigger : IEventuallyHandleEvent<ProjectTriggerCreatedEvent>
    {
        readonly IBuildAnalyticsEvents<ProjectTriggerCreatedEvent, ProjectTriggerCreatedAnalyticsEvent> projectTriggerCreatedEventsBuilder;
        readonly IAmplitudeAnalyticsService analyticsService;
        readonly ILogger logger;

        public SendAnalyticsForCreatedProjectTrigger(
            IBuildAnalyticsEvents<ProjectTriggerCreatedEvent, ProjectTriggerCreatedAnalyticsEvent> projectTriggerCreatedEventsBuilder,
            IAmplitudeAnalyticsService analyticsService,
            ILogger logger)
        {
            this.projectTriggerCreatedEventsBuilder = projectTriggerCreatedEventsBuilder;
            this.analyticsService = analyticsService;
            this.logger = logger;
        }

        public async Task Handle(ProjectTriggerCreatedEvent source, CancellationToken cancellationToken)
        {
            // Any exception from building or posting, a cancellation included, is caught and
            // logged as a warning, so a telemetry failure does not escape this handler.
            try
            {
                var events = await projectTriggerCreatedEventsBuilder.Build(source, cancellationToken);
                await analyticsService.PostBackendEvents(events, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Failed to send telemetry event");
            }
        }
    }
}
