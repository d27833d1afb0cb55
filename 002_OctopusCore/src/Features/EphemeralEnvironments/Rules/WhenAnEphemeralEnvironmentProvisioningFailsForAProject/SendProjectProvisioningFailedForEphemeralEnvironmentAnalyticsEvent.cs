/*
 * Sends analytics when provisioning of an ephemeral environment fails for a project, by building
 * the analytics form of the failure event and posting it. Building and posting share one try
 * block, so a builder failure skips posting. That case, a posting failure and a cancellation all
 * end in a warning log rather than an exception.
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

namespace Octopus.Core.Features.EphemeralEnvironments.Rules.WhenAnEphemeralEnvironmentProvisioningFailsForAProject;

[Endpoint("MessageBusEndpoint")]
public class SendProjectProvisioningFailedForEphemeralEnvironmentAnalyticsEvent(
    IBuildAnalyticsEvents<ProjectProvisioningFailedForEphemeralEnvironmentEvent, ProjectProvisioningFailedForEphemeralEnvironmentAnalyticsEvent> analyticsEventBuilder,
    IAmplitudeAnalyticsService analyticsService,
    ILogger logger) : IEventuallyHandleEvent<ProjectProvisioningFailedForEphemeralEnvironmentEvent>
{
    /// <summary>
    /// These are readonly copies of the primary-constructor parameters. Handle uses them for
    /// posting and logging but reads the builder from its parameter directly.
    /// </summary>
    readonly IAmplitudeAnalyticsService amplitudeAnalyticsService = analyticsService;
    readonly ILogger log = logger;

    public async Task Handle(ProjectProvisioningFailedForEphemeralEnvironmentEvent evt, CancellationToken cancellationToken)
    {
        try
        {
            var telemetryEvent = await analyticsEventBuilder.Build(evt, cancellationToken);
            await amplitudeAnalyticsService.PostBackendEvents(telemetryEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            log.Warning(ex, $"Failed to send telemetry event for {nameof(ProjectProvisioningFailedForEphemeralEnvironmentEvent)}");
        }
    }
}
