/*
 * Reduces dashboard rows to at most one current and one previous entry per environment, project
 * and tenant. The SQL ranks rows per release, so this step collapses several releases into one
 * slot.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Dashboard
{
    class DashboardRegrouper
    {
        public static IEnumerable<DashboardItem> RegroupByEnvironmentProjectAndTenant(IEnumerable<DashboardItem> items, bool includePrevious)
        {
            var grouped = items.GroupBy(di => new {di.EnvironmentId, di.ProjectId, di.TenantId});
            foreach (var group in grouped)
            {
                // Sorted newest first. The first C row is therefore the latest deployment, and the
                // first other Success row is the most recent earlier success, whatever its C or P
                // tag.
                var ordered = group.OrderByDescending(p => p.Created).ToArray();
                var latest = ordered.FirstOrDefault(i => i.CurrentOrPrevious == "C");

                if (latest != null)
                    yield return latest;

                if (includePrevious)
                {
                    // Can pick a C row from an older release, which MakePrevious then retags.
                    var previousSuccessfulDeployment = ordered.FirstOrDefault(i => i != latest && i.State == TaskState.Success);
                    if (previousSuccessfulDeployment != null)
                        yield return MakePrevious(previousSuccessfulDeployment);
                }
            }
        }

        /// <summary>
        /// Clones rather than retagging in place, so the C row passed in keeps its tag.
        /// </summary>
        static DashboardItem MakePrevious(DashboardItem item)
        {
            if (item.CurrentOrPrevious == "P") return item;

            var clone = item.Clone();
            clone.CurrentOrPrevious = "P";
            return clone;
        }
    }
}
