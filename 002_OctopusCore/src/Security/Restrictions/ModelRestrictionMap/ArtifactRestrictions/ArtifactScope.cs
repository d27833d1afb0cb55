/*
 * Holds the nullable project, environment and tenant ids that an artifact permission check runs
 * against. A null id makes the evaluator require the permission across that whole dimension.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ArtifactRestrictions;

public class ArtifactScope
{
    public ArtifactScope(ProjectId? projectId, DeploymentEnvironmentId? environmentId, TenantId? tenantId)
    {
        ProjectId = projectId;
        EnvironmentId = environmentId;
        TenantId = tenantId;
    }

    /// <summary>
    /// The setters let the scope change after construction, which changes what a later check asks
    /// for.
    /// </summary>
    public ProjectId? ProjectId { get; set; }
    public DeploymentEnvironmentId? EnvironmentId { get; set; }
    public TenantId? TenantId { get; set; }
}
