/*
 * Splits dashboard items into the release ids currently shown and those flagged as previous, and
 * merges two such splits. ToDashboardReleases filters the item list twice, once for each flag, and
 * Concat builds a new instance from two existing ones.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Dashboards;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace CalvaDor.Orchestration.ServerTasks.ApplyRetentionPolicies;

public static class DashboardItemExtensionMethods
{
    /// <summary>
    /// An item with both flags set appears in both collections, and an item with neither flag is
    /// dropped.
    /// </summary>
    public static DashboardReleases ToDashboardReleases(this IReadOnlyList<DashboardItem> dashboardItems)
    {
        return new DashboardReleases()
        {
            ReleasesOnDashboard =
                new ReferenceCollection<ReleaseId>(dashboardItems.Where(d => d.IsCurrent).Select(d => d.ReleaseId)),
            PreviousReleases =
                new ReferenceCollection<ReleaseId>(dashboardItems.Where(d => d.IsPrevious).Select(d => d.ReleaseId)),
        };
    }
}

public class DashboardReleases
{
    /// <summary>
    /// Starts both collections empty, so a freshly built instance holds no nulls.
    /// </summary>
    public DashboardReleases()
    {
        ReleasesOnDashboard = new ReferenceCollection<ReleaseId>();
        PreviousReleases = new ReferenceCollection<ReleaseId>();
    }

    public ReferenceCollection<ReleaseId> ReleasesOnDashboard { get; set; }

    public ReferenceCollection<ReleaseId> PreviousReleases { get; set; }
}

public static class DashboardReleasesExtensionMethods
{
    /// <summary>
    /// Builds new collections instead of altering either input, so first and second stay as they
    /// were.
    /// </summary>
    public static DashboardReleases Concat(this DashboardReleases first, DashboardReleases second)
    {
        return new DashboardReleases()
        {
            ReleasesOnDashboard =
                first.ReleasesOnDashboard.Concat(second.ReleasesOnDashboard).ToReferenceCollection(),
            PreviousReleases =
                first.PreviousReleases.Concat(second.PreviousReleases).ToReferenceCollection()
        };
    }
}
