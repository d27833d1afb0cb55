using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.Endpoints;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.Versioning.Semver;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// A worker, with whether it is dynamic and the pools it belongs to.
/// </summary>
public record ExecutionsWorkerDto(
    string Id,
    string Name,
    EndpointDto EndpointDto,
    SemanticVersion? SemanticVersion,
    bool IsInProcess,
    bool IsDisabled,
    ExecutionsMachineStatus? HealthStatus,
    DateTimeOffset? HealthLastChecked,
    ExecutionsMachinePolicyId MachinePolicyId,
    string? Slug,
    bool? IsRunningInContainer,
    string? OperatingSystem,
    string? Architecture,
    MachinePrecheckDto? Precheck,
    bool IsDynamicWorker,
    HashSet<ExecutionsWorkerPoolId>? WorkerPoolIds) : ExecutionsMachineDto(Id, Name, EndpointDto, SemanticVersion, IsInProcess, IsDisabled, HealthStatus, HealthLastChecked, MachinePolicyId, Slug, IsRunningInContainer, OperatingSystem, Architecture, Precheck);
