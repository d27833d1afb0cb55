/*
 * A configuration document store for behavioural telemetry that can also get and set the endpoint
 * URL as a string.
 */
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Config;

public interface IBehaviouralTelemetryConfigurationStore : IConfigurationDocumentStore<BehaviouralTelemetryConfiguration>
{
    string GetEndpoint();
    void SetEndpoint(string url);
}
