/*
 * Loads a user's dashboard configuration for the current space. The space id comes from the space
 * partition, and the query runs in a short transaction the class opens itself. When showAll is set
 * or nothing is stored, callers still get an unsaved configuration tied to the user and space, so
 * Load never returns null.
 */
using System.Linq;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Nevermore;

namespace CalvaDor.Web.Api.Components
{
    public class LoadDashboardConfiguration
    {
        readonly ISpacePartition spacePartition;
        readonly IOctopusRelationalStore store;
        
        public LoadDashboardConfiguration(
            ISpacePartition spacePartition,
            IOctopusRelationalStore store)
        {
            this.spacePartition = spacePartition;
            this.store = store;
        }
        
        public DashboardConfiguration Load(string userId, bool showAll = false)
        {
            var spaceId = spacePartition.GetSpaceId<DashboardConfiguration>();

            // if we're using show all in the $filter list, return an empty dashboard with no project or environment ids
            if (showAll)
                return new DashboardConfiguration(spaceId) { UserId = userId };

            // TryLoad's boolean result is discarded because on a miss it has already filled the
            // out value with an unsaved default.
            TryLoad(userId, out var configuration);
            return configuration;
        }
        
        public bool TryLoad(string userId, out DashboardConfiguration configuration)
        {
            var spaceId = spacePartition.GetSpaceId<DashboardConfiguration>();
            // A separate transaction is opened and disposed here, even when the early return runs,
            // so this lookup does not share work with any request transaction.
            using (var tx = store.BeginTransaction())
            {
                configuration = tx.TableQuery<DashboardConfiguration>()
                    .Where("UserId", UnarySqlOperand.Equal, userId)
                    .Where("SpaceId", UnarySqlOperand.Equal, spaceId)
                    .Take(1)
                    .FirstOrDefault();
                if (configuration != null)
                    return true;
            }
            
            // This default is not written to the store; it only lives as long as the caller keeps
            // it.
            configuration = new DashboardConfiguration(spaceId) {UserId = userId};
            return false;
        }
    }
}
