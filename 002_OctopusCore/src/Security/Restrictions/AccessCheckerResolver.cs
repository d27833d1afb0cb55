/*
 * Creates a new AccessChecker for a requested document type, with partitions built from the space
 * definition that the executor's query context holds at that moment. Each Resolve call returns a
 * fresh checker, so its per-partition view cache lasts only as long as the returned object.
 * Resolve runs inside a concurrent-access monitor.
 */
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.Core.Util;

namespace Octopus.Core.Security.Restrictions
{
    public class AccessCheckerResolver : IAccessCheckerResolver
    {
        readonly IOctopusQueryExecutor queryExecutor;
        readonly IPermissionScopes permissionScopes;
        readonly IRestrictionResolver restrictionResolver;
        readonly ISpacePartitionsFactory spacePartitionsFactory;
        readonly ISpaceFilterQueryProvider spaceFilterQueryProvider;
        /// <summary>
        /// Its message states the single-thread rule that the monitor in Resolve guards.
        /// </summary>
        readonly ConcurrentAccessLimiter concurrentAccessLimiter = new ConcurrentAccessLimiter($"{nameof(AccessCheckerResolver)} should not be called from multiple threads because it does data access");

        public AccessCheckerResolver(IOctopusQueryExecutor queryExecutor,
                                     IPermissionScopes permissionScopes,
                                     IRestrictionResolver restrictionResolver,
                                     ISpacePartitionsFactory spacePartitionsFactory,
                                     ISpaceFilterQueryProvider spaceFilterQueryProvider)
        {
            this.queryExecutor = queryExecutor;
            this.permissionScopes = permissionScopes;
            this.restrictionResolver = restrictionResolver;
            this.spacePartitionsFactory = spacePartitionsFactory;
            this.spaceFilterQueryProvider = spaceFilterQueryProvider;
        }

        public IAccessChecker<TDocument> Resolve<TDocument>() where TDocument : class
        {
            using var monitor = this.concurrentAccessLimiter.BeginMonitor();
            // Partitions are computed per call, so a later change to the space definition affects
            // only checkers resolved afterwards.
            var allSpacePartitions = this.spacePartitionsFactory.FromSpacePartitionsDefinition(queryExecutor.QueryContext.SpacePartitionsDefinition);
            return new AccessChecker<TDocument>(queryExecutor, permissionScopes, restrictionResolver, allSpacePartitions, spaceFilterQueryProvider);
        }
    }
}
