/*
 * Posts behavioural analytics events in two ways: backend events as a collection, and frontend
 * event batches. A frontend batch can carry the forwarded-for IP address, which may be null.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;

public interface IAmplitudeAnalyticsService
{
    Task PostBackendEvents(IReadOnlyCollection<BehaviouralAnalyticsEvent> analyticsEvents, CancellationToken cancellationToken);
    Task PostEventBatchForFrontend(AmplitudeEventBatchPayload eventBatch, CancellationToken cancellationToken, IPAddress? forwardedForIpAddress);
}
