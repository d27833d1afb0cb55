/*
 * Creates the telemetry service for a given definition.
 */
namespace Octopus.Core.Features.Telemetry;

public interface ITelemetryServiceFactory
{
    ITelemetryService CreateService(ITelemetryServiceDefinition definition);
}
