/*
 * Keeps one SpaceDashboardFactory per space, created on the first read for that space and reused
 * afterwards, and lets a space's entry be removed. Because the map is a ConcurrentDictionary,
 * reads and removals from several threads need no extra locking.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;

namespace Octopus.Core.Features.Dashboard.InternalDashboard
{
    public class DashboardFactory
    {
        readonly IRawRelationalStore store;
        readonly ConcurrentDictionary<SpaceId, SpaceDashboardFactory> factories = new ConcurrentDictionary<SpaceId, SpaceDashboardFactory>();

        public DashboardFactory(IRawRelationalStore store)
        {
            this.store = store;
        }

        public IReadOnlyList<DashboardItem> Get(ISpecificSpacePartition partition)
        {
            var spaceId = partition.SpaceId;
            // Under contention GetOrAdd may run the lambda more than once, but only one instance
            // is stored and returned.
            return factories.GetOrAdd(spaceId, _ => new SpaceDashboardFactory(store, spaceId)).Get();
        }

        public async Task RemoveFactoryFor(SpaceId spaceId, CancellationToken cancellationToken)
        {
            // If the token is already cancelled before the work starts, the removal is skipped and
            // the await throws.
            await Task.Run(() => factories.TryRemove(spaceId, out _), cancellationToken);
        }
    }
}
