/*
 * Event handler that turns a project-deprovisioning-failed event for an ephemeral environment into
 * an analytics event and posts it. The builder produces the payload and the service posts it. Both
 * steps sit in one try block, so a failure in either is logged as a warning and is not rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Features.EphemeralEnvironments.Telemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.EphemeralEnvironments.Rules.WhenAProjectDeprovisioningFailedForEphemeralEnvironment;

[Endpoint("MessageBusEndpoint")]
public class SendAnalyticsForProjectDeprovisioningFailedForEphemeralEnvironment(
    IBuildAnalyticsEvents<ProjectDeprovisioningFailedForEphemeralEnvironmentEvent, ProjectDeprovisioningFailedForEphemeralEnvironmentAnalyticsEvent> analyticsEventBuilder,
    IAmplitudeAnalyticsService analyticsService,
    ILogger logger
    ) : IEventuallyHandleEvent<ProjectDeprovisioningFailedForEphemeralEnvironmentEvent>
{
    public async Task Handle(ProjectDeprovisioningFailedForEphemeralEnvironmentEvent e, CancellationToken cancellationToken)
    {
        try
        {
            var telemetryEvent = await analyticsEventBuilder.Build(e, cancellationToken);
            await analyticsService.PostBackendEvents(telemetryEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            // Catching Exception includes OperationCanceledException, so cancellation also ends
            // Handle normally after this warning instead of throwing.
            logger.Warning(ex, $"Failed to send telemetry event for {nameof(ProjectDeprovisioningFailedForEphemeralEnvironmentEvent)}");
        }
    }
}
