/*
 * Posts analytics when provisioning of an ephemeral environment is marked as successful for a
 * project. Handle calls the injected builder to produce analytics events from the incoming event,
 * then passes that list to the Amplitude analytics service. Both calls sit in one try, so a
 * failure is logged as a warning and swallowed instead of escaping Handle.
 */
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.EphemeralEnvironments.Rules.WhenProvisioningIsMarkedAsSuccessfulForAProject
{
    [Endpoint("MessageBusEndpoint")]
    public class SendProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEvent(
        IBuildAnalyticsEvents<ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent, ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEvent> analyticsEventBuilder,
        IAmplitudeAnalyticsService analyticsService,
        ILogger logger)
        : IEventuallyHandleEvent<ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent>
    {
        readonly IBuildAnalyticsEvents<ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent, ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentAnalyticsEvent> analyticsEventBuilder = analyticsEventBuilder;
        readonly IAmplitudeAnalyticsService amplitudeAnalyticsService = analyticsService;
        readonly ILogger log = logger;

        public async Task Handle(ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent evt, CancellationToken cancellationToken)
        {
            // The cancellation token is passed to both the builder and the post. A resulting
            // cancellation is caught like any other exception.
            try
            {
                //Build Telemetry Events
                var telemetryEvents = await analyticsEventBuilder.Build(evt, cancellationToken);

                //Persist Telemetry
                await amplitudeAnalyticsService.PostBackendEvents(telemetryEvents, cancellationToken);
            }
            catch (System.Exception ex)
            {
                // The warning carries the exception and names the source event type, and the
                // handler then returns normally.
                log.Warning(ex, "Failed to send telemetry event for ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentEvent");
            }
        }
    }
}
