/*
 * Reports whether debug mode is on for behavioural telemetry.
 */
namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

public interface IDebugBehaviouralTelemetryConfiguration
{
    bool IsDebugEnabled { get; }
}
