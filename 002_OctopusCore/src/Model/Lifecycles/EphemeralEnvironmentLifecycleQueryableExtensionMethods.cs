using System.Linq;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Model.Lifecycles;

public static class EphemeralEnvironmentLifecycleQueryableExtensionMethods
{
    /// <summary>
    /// Keeps the ephemeral environment lifecycles that belong to the given parent environment (the
    /// parent's id is kept in the lifecycle's JSON column).
    /// </summary>
    public static IQueryable<EphemeralEnvironmentLifecycle> WhereLifecycleIsForParentEnvironment(this IQueryable<EphemeralEnvironmentLifecycle> query, DeploymentEnvironmentId parentEnvironmentId)
        => query.WhereJsonFieldEquals("$." + nameof(EphemeralEnvironmentLifecycle.ParentEnvironmentId), parentEnvironmentId.Value);
}
