using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.Endpoints;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.Versioning.Semver;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// A deployment target, with its roles, environments, tenant tags, target tags, tenants and how it
/// takes part in tenanted deployments.
/// </summary>
public record ExecutionsDeploymentTargetDto(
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
    ReferenceCollection? Roles,
    ReferenceCollection<DeploymentEnvironmentId>? EnvironmentIds,
    ReferenceCollection? TenantTags,
    ReferenceCollection<DeploymentTargetTagId>? TargetTagIds,
    ReferenceCollection<TenantId>? TenantIds,
    ExecutionsTenantedDeploymentMode TenantedDeploymentMode) : ExecutionsMachineDto(Id, Name, EndpointDto, SemanticVersion, IsInProcess, IsDisabled, HealthStatus, HealthLastChecked, MachinePolicyId, Slug, IsRunningInContainer, OperatingSystem, Architecture, Precheck);
