using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.Endpoints;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Versioning.Semver;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// A worker as messages carry it: its endpoint, health as last checked, policy, the pools it
/// belongs to and its pre-check results.
/// </summary>
public record WorkerDto(
    MachineId MachineId,
    string Name,
    EndpointDto EndpointDto,
    bool IsInProcess,
    bool IsDisabled,
    SemanticVersion? Version,
    ExecutionsMachineStatus? HealthStatus,
    DateTimeOffset? HealthLastChecked,
    ExecutionsMachinePolicyId? MachinePolicyId,
    bool IsDynamicWorker,
    string? Slug,
    bool? IsRunningInContainer,
    string? OperatingSystem,
    string? Architecture,
    HashSet<ExecutionsWorkerPoolId>? ExecutionsWorkerPoolIds,
    MachinePrecheckDto? Precheck);
