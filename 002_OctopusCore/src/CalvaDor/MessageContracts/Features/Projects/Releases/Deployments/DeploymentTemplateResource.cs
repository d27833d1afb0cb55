using System.Collections.Generic;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// What a release may be deployed to now: the environments (PromoteTo) and tenants
/// (TenantPromotions) it may be promoted to, and whether the process or variables changed since
/// the release was made.
/// </summary>
public class DeploymentTemplateResource
{
    public bool IsDeploymentProcessModified { get; set; }

    public bool IsVariableSetModified { get; set; }

    public bool IsLibraryVariableSetModified { get; set; }

    public List<DeploymentPromotionTarget> PromoteTo { get; set; } = new();

    public List<DeploymentPromotionTenant> TenantPromotions { get; set; } = new();

    public LinkCollection Links { get; set; } = new();
}
