/*
 * Reduces raw dashboard items to at most two per group. Items are grouped by environment, project
 * and tenant, optionally with channel, and each group is sorted newest first by start time, or by
 * queue time when there is no start time. The first item marked current is kept. When previous
 * items are requested, the newest successful item other than that one is added and marked as
 * previous.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Features.Dashboard.InternalDashboard
{
    class DashboardRegrouper
    {
        public static IEnumerable<DashboardItem> RegroupByEnvironmentProjectTenantAndChannel(IEnumerable<DashboardItem> items, bool includePrevious)
        {
            return items
                .GroupBy(di => new
                {
                    di.EnvironmentId,
                    di.ProjectId,
                    di.TenantId,
                    di.ChannelId
                })
                .SelectMany(partition => DashboardItems(includePrevious, partition));
        }

        public static IEnumerable<DashboardItem> RegroupByEnvironmentProjectAndTenant(IEnumerable<DashboardItem> items, bool includePrevious)
        {
            return items
                .GroupBy(di => new
                {
                    di.EnvironmentId,
                    di.ProjectId,
                    di.TenantId,
                })
                .SelectMany(partition => DashboardItems(includePrevious, partition));
        }

        static IEnumerable<DashboardItem> DashboardItems(bool includePrevious, IEnumerable<DashboardItem> partition)
        {
            var ordered = partition.OrderByDescending(p => p.StartTime ?? p.QueueTime).ToArray();

            // If no item in a group is marked current, latest is null and that group emits no
            // current item.
            var latest = ordered.FirstOrDefault(i => i.CurrentOrPrevious == "C");
            if (latest != null)
            {
                yield return latest;
            }

            if (!includePrevious)
            {
                yield break;
            }

            // The check is by reference. Example: ordered items A (current, failed) and B
            // (success) yield A, then B marked previous.
            var previousSuccessful = ordered.FirstOrDefault(i => i != latest && i.State == ServerTaskState.Success);
            if (previousSuccessful != null)
            {
                yield return MakePrevious(previousSuccessful);
            }
        }

        static DashboardItem MakePrevious(DashboardItem item)
        {
            // Items already marked previous are returned as they are; others are cloned before
            // relabelling, so the source item keeps its current marker.
            if (item.CurrentOrPrevious == "P")
            {
                return item;
            }

            var previous = item.Clone();
            previous.CurrentOrPrevious = "P";
            return previous;
        }
    }
}
