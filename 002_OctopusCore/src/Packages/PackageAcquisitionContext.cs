using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Packages;

/// <summary>
/// What a package acquisition is for: the project, the snapshot (release or runbook snapshot), the
/// environment and, for a tenanted run, the tenant (null when untenanted).
/// </summary>
public record PackageAcquisitionContext(
    ProjectId ProjectId,
    string ProjectName,
    string SnapshotIdentifier,
    DeploymentEnvironmentId EnvironmentId,
    string EnvironmentName,
    TenantId? TenantId,
    string? TenantName);
