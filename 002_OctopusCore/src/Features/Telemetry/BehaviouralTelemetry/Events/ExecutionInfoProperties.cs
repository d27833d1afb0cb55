/*
 * Immutable record of nullable execution details: a location, the target's identifier, type and
 * name, and the worker's identifier and type.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public record ExecutionInfoProperties(
    string? Location,
    string? TargetId,
    string? TargetType,
    string? TargetName,
    string? WorkerId,
    string? WorkerType);
