using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.Endpoints;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.Versioning.Semver;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// A machine (a deployment target or a worker) as acquisition messages carry it; the deriving
/// records add what each kind has of its own.
/// </summary>
public abstract record ExecutionsMachineDto(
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
    MachinePrecheckDto? Precheck);
