/*
 * Describes a telemetry service: its name, the service type, and an asynchronous check of whether
 * it should send.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Telemetry;

public interface ITelemetryServiceDefinition
{
    ValueTask<bool> ShouldSend(CancellationToken cancellationToken);
    Type ServiceType { get; }
    string Name { get; }
}
