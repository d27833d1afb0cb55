/*
 * Contract for fetching dashboard items in three ways: deployments for given releases of a project
 * inside the caller's transaction, items grouped by release, or a general view that can include
 * earlier successful deployments and be narrowed to one project.
 */
using System.Collections.Generic;
using Nevermore;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Dashboard
{
    public interface IDashboard
    {
        IUnrestrictedDashboardItems GetAllDeploymentsForReleases(IRelationalTransaction transaction, Project project, IReadOnlyList<Release> releases);
        IUnrestrictedDashboardItems GetAdditionallyGroupedByRelease();
        IUnrestrictedDashboardItems Get(bool includePreviousSuccessful, Project project = null);
    }

    public interface IUnrestrictedDashboardItems
    {
        IReadOnlyList<DashboardItem> UnrestrictedItems { get; }
    }
}
