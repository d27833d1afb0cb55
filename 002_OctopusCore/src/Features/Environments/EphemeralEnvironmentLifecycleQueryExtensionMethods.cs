using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Lifecycles;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Environments;

public static class EphemeralEnvironmentLifecycleQueryExtensionMethods
{
    /// <summary>
    /// The lifecycle made for a parent environment's ephemeral environments. Its parent id lives in
    /// the stored JSON column, so the filter reads that field rather than a mapped column.
    /// </summary>
    public static IQueryable<EphemeralEnvironmentLifecycle> WhereLifecycleIsForParentEnvironment(this IQueryable<EphemeralEnvironmentLifecycle> query, DeploymentEnvironmentId parentEnvironmentId)
    {
        return query.WhereJsonFieldEquals("$.ParentEnvironmentId", parentEnvironmentId.Value);
    }
}
