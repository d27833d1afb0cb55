/*
 * Composable filters over machine queries, shared by deployment targets and workers through the
 * Machine constraint. Each takes an optional criterion and returns the query unchanged when it is
 * null or empty, so callers can chain every filter and only the supplied ones narrow the results.
 * Two filters branch on IsEntityFrameworkQueryable: when it is false they test the Health property
 * directly, and otherwise they test JSON paths in the stored document.
 */
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines.MessageContracts;
using Octopus.Core.Features.MachinePolicies;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.MachinePolicies;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.Machines
{
    public static class MachineQueryExtensionMethods
    {
        /// <summary>
        /// A null space id means no space restriction, not machines without a space.
        /// </summary>
        public static IQueryable<TMachine> WhereHaveSpaceId<TMachine>(
            this IQueryable<TMachine> queryable,
            SpaceId spaceId) where TMachine : Machine =>
            spaceId != null
                ? queryable.Where(x => x.SpaceId == spaceId)
                : queryable;

        /// <summary>
        /// An empty or null id list leaves the query unchanged.
        /// </summary>
        public static IQueryable<TMachine> WhereHaveMachineIds<TMachine>(
            this IQueryable<TMachine> query,
            string[] machineIds) where TMachine : Machine =>
            machineIds != null && machineIds.Length > 0
                ? query.Where(x => machineIds.Contains(x.Id))
                : query;

        /// <summary>
        /// The machine holds the policy as a raw value, so the typed id is unwrapped with Value
        /// before the comparison.
        /// </summary>
        public static IQueryable<TMachine> WhereHaveMachinePolicy<TMachine>(
            this IQueryable<TMachine> query,
            MachinePolicyId machinePolicyId)
            where TMachine : Machine =>
            machinePolicyId != null
                ? query.Where(x => x.MachinePolicyId == machinePolicyId.Value)
                : query;

        /// <summary>
        /// A worker can belong to several pools and matches when the given pool is any one of them.
        /// </summary>
        public static IQueryable<Worker> WhereInWorkerPool(
            this IQueryable<Worker> query,
            WorkerPoolId workerPoolId) =>
            workerPoolId != null
                ? query.Where(x => x.WorkerPoolIds.Contains(workerPoolId))
                : query;

        /// <summary>
        /// A target matches when the environment is among its environments, so a target in several
        /// environments can match several different ids.
        /// </summary>
        public static IQueryable<DeploymentTarget> WhereInEnvironment(
            this IQueryable<DeploymentTarget> query,
            DeploymentEnvironmentId environmentId) =>
            environmentId != null
                ? query.Where(x => x.EnvironmentIds.Contains(environmentId))
                : query;

        public static IQueryable<TMachine> WhereHealthNotNull<TMachine>(this IQueryable<TMachine> query)
            where TMachine : Machine
        {
            if (!query.IsEntityFrameworkQueryable())
                return query.Where(m => m.Health != null);

            return query.WhereJsonFieldNotNull("$.Health");
        }

        /// <summary>
        /// Keeps the machines whose last health check reported an upgrade at least as strong as
        /// <paramref name="upgradeLevel"/> (levels rise from UpgradeAvailable to UpgradeRequired).
        /// Machines never checked have no upgrade status and never match.
        /// </summary>
        public static IQueryable<TMachine> WhereHaveUpgradeStatus<TMachine>(this IQueryable<TMachine> query, UpgradeLevel upgradeLevel)
            where TMachine : Machine
        {
            // Skip drops the weaker statuses from the front. For example, a level whose integer
            // value is 1 leaves UpgradeSuggested and UpgradeRequired, and 0 keeps all three.
            var statuses = new[] { UpgradeStatus.UpgradeAvailable, UpgradeStatus.UpgradeSuggested, UpgradeStatus.UpgradeRequired }
                .Skip((int)upgradeLevel)
                .ToArray();

            if (!query.IsEntityFrameworkQueryable())
                return query.Where(m => m.Health != null && statuses.Contains(m.Health.UpgradeStatus));

            // Enums are stored by name, and the "$.Health.UpgradeStatus" path must stay in step
            // with the property names on Machine and MachineHealth.
            return statuses
                .Select(status => query.WhereJsonFieldEquals("$.Health.UpgradeStatus", status.ToString()))
                .Aggregate((all, next) => all.Concat(next));
        }
    }
}
