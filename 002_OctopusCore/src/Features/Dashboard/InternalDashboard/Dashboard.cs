/*
 * Reads the dashboard items for the space behind a lazily resolved partition and reduces them to
 * what the dashboard shows. One getter keeps only items flagged current. The other can narrow the
 * items to one project and then regroups them, so each group yields its latest current item and,
 * when asked, a previous successful one. Both wrap their arrays in UnrestrictedDashboardItems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;

namespace Octopus.Core.Features.Dashboard.InternalDashboard
{
    public class Dashboard : IDashboard
    {
        readonly DashboardFactory factory;
        /// <summary>
        /// The partition is resolved on the first call to either getter rather than at
        /// construction.
        /// </summary>
        readonly Lazy<ISpecificSpacePartition> spacePartition;

        public Dashboard(DashboardFactory factory, Lazy<ISpecificSpacePartition> spacePartition)
        {
            this.factory = factory;
            this.spacePartition = spacePartition;
        }

        public UnrestrictedDashboardItems GetAdditionallyGroupedByRelease()
        {
            return new UnrestrictedDashboardItems(factory.Get(spacePartition.Value).Where(i => i.IsCurrent).ToArray());
        }

        public UnrestrictedDashboardItems Get(bool includePreviousSuccessful, Project project = null)
        {
            var items = (IEnumerable<DashboardItem>) factory.Get(spacePartition.Value);
            var discreteChannelRelease = false;

            if (project != null)
            {
                // The project filter runs before regrouping, and that project's
                // DiscreteChannelRelease setting decides whether channel is part of the grouping
                // key.
                items = items.Where(f => f.ProjectId == project.Id.ToProjectId());
                discreteChannelRelease = project.DiscreteChannelRelease;
            }

            // Example: two current items for the same environment, project and tenant on different
            // channels give one result without channel grouping and two with it.
            var results = discreteChannelRelease
                ? DashboardRegrouper.RegroupByEnvironmentProjectTenantAndChannel(items, includePreviousSuccessful).ToArray()
                : DashboardRegrouper.RegroupByEnvironmentProjectAndTenant(items, includePreviousSuccessful).ToArray();

            return new UnrestrictedDashboardItems(results);
        }
    }

    public class UnrestrictedDashboardItems
    {
        public UnrestrictedDashboardItems(IReadOnlyList<DashboardItem> results)
        {
            UnrestrictedItems = results;
        }

        public IReadOnlyList<DashboardItem> UnrestrictedItems { get; }
    }
}
