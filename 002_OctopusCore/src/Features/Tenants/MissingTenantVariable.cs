/*
 * Holds one missing tenant variable as an immutable record: the tenant, an optional owner id, a
 * single environment, the template id and an IsProject flag.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants;

public class MissingTenantVariable
{
    /// <summary>
    /// Arguments are stored as given, without checks.
    /// </summary>
    public MissingTenantVariable(
        TenantId tenantId,
        string? ownerId,
        DeploymentEnvironmentId environmentId,
        string templateId,
        bool isProject)
    {
        TenantId = tenantId;
        OwnerId = ownerId;
        EnvironmentId = environmentId;
        TemplateId = templateId;
        IsProject = isProject;
    }

    public TenantId TenantId { get; }
    
    public string? OwnerId { get; }
    
    public DeploymentEnvironmentId EnvironmentId { get; }
    
    public string TemplateId { get; }

    public bool IsProject { get; }
}
