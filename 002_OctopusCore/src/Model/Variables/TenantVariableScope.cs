/*
 * Holds one row for each environment a tenant variable is limited to. Each row also repeats the
 * variable's id, tenant, owner and template. All values are fixed at construction, and only
 * EnvironmentId takes part in audit diffs.
 */
using System.ComponentModel.DataAnnotations.Schema;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Variables;

[Table("TenantVariableScope")]
public class TenantVariableScope
{
    public TenantVariableScope(string tenantVariableId, TenantId tenantId, string ownerId, string variableTemplateId, DeploymentEnvironmentId environmentId)
    {
        OwnerId = ownerId;
        VariableTemplateId = variableTemplateId;
        TenantId = tenantId;
        TenantVariableId = tenantVariableId;
        EnvironmentId = environmentId;
    }

    [ExcludeFromAuditDiff]
    public string OwnerId { get; }
    
    [ExcludeFromAuditDiff]
    public string VariableTemplateId { get; }
    
    [ExcludeFromAuditDiff]
    public TenantId TenantId { get; }

    [ExcludeFromAuditDiff]
    public string TenantVariableId { get; }
    
    public DeploymentEnvironmentId EnvironmentId { get; }
}
