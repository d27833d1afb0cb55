/*
 * Records a provisioning retry for a project's ephemeral environment as an analytics event: the
 * builder converts the incoming event and the service posts the result. Everything runs in one try
 * block whose catch takes any Exception, including OperationCanceledException, and only logs a
 * warning naming the event type, so Handle completes without throwing.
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

namespace Octopus.Core.Features.EphemeralEnvironments.Rules.WhenAnEphemeralEnvironmentProvisioningIsRetriedForAProject;

[Endpoint("MessageBusEndpoint")]
public class SendProjectProvisioningRetriedForEphemeralEnvironmentAnalyticsEvent( IBuildAnalyticsEvents<ProjectProvisioningRetriedForEphemeralEnvironmentEvent, ProjectProvisioningRetriedForEphemeralEnvironmentAnalyticsEvent> analyticsEventBuilder,
    IAmplitudeAnalyticsService analyticsService,
    ILogger logger
    ) : IEventuallyHandleEvent<ProjectProvisioningRetriedForEphemeralEnvironmentEvent>
{
    readonly IAmplitudeAnalyticsService amplitudeAnalyticsService = analyticsService;
    readonly ILogger log = logger;

    public async Task Handle(ProjectProvisioningRetriedForEphemeralEnvironmentEvent evt, CancellationToken cancellationToken)
    {
        try
        {
            // Build runs first and must finish before posting. If it throws, nothing is posted and
            // control goes straight to the warning.
            var telemetryEvent = await analyticsEventBuilder.Build(evt, cancellationToken);
            await amplitudeAnalyticsService.PostBackendEvents(telemetryEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            log.Warning(ex, $"Failed to send telemetry event for {nameof(ProjectProvisioningRetriedForEphemeralEnvironmentEvent)}");
        }
    }
}
