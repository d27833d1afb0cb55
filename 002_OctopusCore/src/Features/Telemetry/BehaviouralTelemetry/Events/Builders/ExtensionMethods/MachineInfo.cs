/*
 * Name, id and type of a deployment target or worker, used for telemetry lookups.
 */
namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.ExtensionMethods;

public record MachineInfo(string Name, string Id, string Type);
