using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// What an acquisition is for: the project, the snapshot (release or runbook snapshot), the
/// environment and, for a tenanted run, the tenant (its id as text).
/// </summary>
public record PackageAcquisitionContextDto(
    ProjectId ProjectId,
    string ProjectName,
    string SnapshotIdentifier,
    DeploymentEnvironmentId EnvironmentId,
    string EnvironmentName,
    string? TenantId,
    string? TenantName);
