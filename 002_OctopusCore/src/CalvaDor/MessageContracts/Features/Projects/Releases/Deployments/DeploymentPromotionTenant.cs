using System.Collections.Generic;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// A tenant and the environments it may be deployed or run to. Id is the tenant's id as stored;
/// callers turn it into a TenantId where they need one.
/// </summary>
public class DeploymentPromotionTenant
{
    public string Id { get; set; } = null!;

    public string Name { get; set; } = null!;

    public LinkCollection Links { get; set; } = new();

    public List<DeploymentPromotionTarget> PromoteTo { get; set; } = new();
}
