/*
 * Describes one target within a bulk deployment: an environment, an optional tenant, machines to
 * include or exclude, and deployment freeze overrides with a reason.
 * CreateBulkDeploymentBffCommand holds an array of these. Each entry sits alongside the
 * release-wide settings that the command sets once for every target.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Deployments.MessageContracts;

/// <summary>
/// The only constructor takes all six values, the optional ones included, so callers must pass each
/// one explicitly.
/// </summary>
public class BulkRequestedDeployment
{
    public BulkRequestedDeployment(
        DeploymentEnvironmentId environmentId,
        TenantId tenantId,
        ReferenceCollection specificMachineIds,
        ReferenceCollection excludedMachineIds,
        ReferenceCollection overrideDeploymentFreezeIds,
        string overrideReason)
    {
        EnvironmentId = environmentId;
        TenantId = tenantId;
        SpecificMachineIds = specificMachineIds;
        ExcludedMachineIds = excludedMachineIds;
        OverrideDeploymentFreezeIds = overrideDeploymentFreezeIds;
        OverrideReason = overrideReason;
    }

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; set; }

    /// <summary>
    /// Declared nullable and marked optional, unlike the environment id, so a target need not name
    /// a tenant.
    /// </summary>
    [Optional]
    public TenantId? TenantId { get; set; }

    [Required]
    public ReferenceCollection SpecificMachineIds { get; set; }

    [Required]
    public ReferenceCollection ExcludedMachineIds { get; set; }

    [Optional]
    public ReferenceCollection OverrideDeploymentFreezeIds { get; set; }

    [Optional]
    public string OverrideReason { get; set; }
}
