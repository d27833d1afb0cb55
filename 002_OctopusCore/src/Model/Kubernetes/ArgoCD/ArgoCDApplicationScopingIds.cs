using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Kubernetes.ArgoCD
{
    /// <summary>
    /// The project, environment and tenant one application source is scoped to. Compared by value,
    /// so sources with the same three ids collapse to one entry.
    /// </summary>
    public record ArgoCDApplicationScopingIds(ProjectId? ProjectId, DeploymentEnvironmentId? EnvironmentId, TenantId? TenantId);
}
