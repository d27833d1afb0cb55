/*
 * Has the same shape as the single-environment record but holds an array of environment ids, so
 * one missing template entry can cover several environments.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants;

public class MissingTenantVariableV2
{
    public MissingTenantVariableV2(
        TenantId tenantId,
        string? ownerId,
        DeploymentEnvironmentId[] environmentIds,
        string templateId,
        bool isProject)
    {
        TenantId = tenantId;
        OwnerId = ownerId;
        // The caller's array is stored by reference, so later changes to it show through
        // EnvironmentIds.
        EnvironmentIds = environmentIds;
        TemplateId = templateId;
        IsProject = isProject;
    }

    public TenantId TenantId { get; }
    
    public string? OwnerId { get; }
    
    public DeploymentEnvironmentId[] EnvironmentIds { get; }
    
    public string TemplateId { get; }

    public bool IsProject { get; }
}
