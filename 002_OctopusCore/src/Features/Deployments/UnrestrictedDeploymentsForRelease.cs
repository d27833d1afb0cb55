/*
 * Holds the dashboard items built for a set of releases as a read-only list, as returned by the
 * release deployment loader.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Dashboards;

namespace Octopus.Core.Features.Deployments
{
    public class UnrestrictedDeploymentsForRelease
    {
        public UnrestrictedDeploymentsForRelease(IReadOnlyList<DashboardItem> results)
        {
            UnrestrictedItems = results;
        }

        public IReadOnlyList<DashboardItem> UnrestrictedItems { get; }
    }
}
