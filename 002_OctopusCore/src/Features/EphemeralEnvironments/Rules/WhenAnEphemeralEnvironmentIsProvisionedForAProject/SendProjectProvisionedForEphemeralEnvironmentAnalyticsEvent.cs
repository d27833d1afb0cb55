/*
 * Posts an analytics event when a project is provisioned for an ephemeral environment: the builder
 * maps the incoming event to its analytics form, and the analytics service sends it. Any exception
 * from either step, cancellation included, is logged as a warning and swallowed, so a telemetry
 * failure does not make Handle throw.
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

namespace Octopus.Core.Features.EphemeralEnvironments.Rules.WhenAnEphemeralEnvironmentIsProvisionedForAProject;

[Endpoint("MessageBusEndpoint")]
public class SendProjectProvisionedForEphemeralEnvironmentAnalyticsEvent(
    IBuildAnalyticsEvents<ProjectProvisionedForEphemeralEnvironmentEvent, ProjectProvisionedForEphemeralEnvironmentAnalyticsEvent> analyticsEventBuilder,
    IAmplitudeAnalyticsService analyticsService,
    ILogger logger) : IEventuallyHandleEvent<ProjectProvisionedForEphemeralEnvironmentEvent>
{
    /// <summary>
    /// The service and logger are copied into readonly fields, while the builder is used straight
    /// from the primary-constructor parameter. Both forms reach the same injected instances.
    /// </summary>
    readonly IAmplitudeAnalyticsService amplitudeAnalyticsService = analyticsService;
    readonly ILogger log = logger;

    public async Task Handle(ProjectProvisionedForEphemeralEnvironmentEvent evt, CancellationToken cancellationToken)
    {
        try
        {
            var telemetryEvent = await analyticsEventBuilder.Build(evt, cancellationToken);
            await amplitudeAnalyticsService.PostBackendEvents(telemetryEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            log.Warning(ex, $"Failed to send telemetry event for {nameof(ProjectProvisionedForEphemeralEnvironmentEvent)}");
        }
    }
}
