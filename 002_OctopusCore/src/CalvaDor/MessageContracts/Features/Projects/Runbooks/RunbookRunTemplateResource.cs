using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Where a runbook (or runbook snapshot) may be run now: the environments (PromoteTo) and tenants
/// (TenantPromotions), and whether its process or variables changed since the snapshot.
/// </summary>
public class RunbookRunTemplateResource
{
    public bool IsRunbookProcessModified { get; set; }

    public bool IsVariableSetModified { get; set; }

    public bool IsLibraryVariableSetModified { get; set; }

    public List<DeploymentPromotionTarget> PromoteTo { get; set; } = new();

    public List<DeploymentPromotionTenant> TenantPromotions { get; set; } = new();

    public LinkCollection Links { get; set; } = new();
}
