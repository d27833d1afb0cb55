/*
 * Narrows a dashboard configuration in place to the caller's project, release, tenant and tag
 * filters. ApplyFilters runs its steps in a fixed order. The project argument comes first. The
 * release filter then loads the release from the document store and overwrites the project list
 * with that release's project, so a release filter wins over the project argument. Tenant and tag
 * filters change their lists only when a selection is given.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Dashboard.MessageContracts;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.DashboardConfiguration;

public class DashboardConfigurationFilterer
{
    readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore;

    public DashboardConfigurationFilterer(IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore)
    {
        this.releaseDocumentStore = releaseDocumentStore;
    }

    /// <summary>
    /// Nothing is returned; the passed configuration is changed. Empty tenant or tag selections
    /// leave the existing lists as they were.
    /// </summary>
    public async Task ApplyFilters(Model.Dashboards.DashboardConfiguration configuration, DashboardFilters filters, ProjectId? projectId, CancellationToken cancellationToken)
    {
        if (projectId != null)
        {
            configuration.IncludedProjectIds.Clear();
            configuration.IncludedProjectIds.ReplaceAll(new[] { projectId });
            // Clearing project groups keeps a group from widening the scope beyond the single
            // project.
            configuration.IncludedProjectGroupIds.Clear();
        }

        if (filters.ReleaseId != null)
        {
            var release = await releaseDocumentStore.GetAsync(filters.ReleaseId, cancellationToken);
            configuration.IncludedReleaseIds.ReplaceAll(new[] { release.Id });
            // If projectId is A and the release belongs to project B, IncludedProjectIds ends as
            // {B}.
            configuration.IncludedProjectIds.ReplaceAll(new[] { release.ProjectId });
            configuration.IncludedProjectGroupIds.Clear();
        }

        if (filters.SelectedTenants.Any())
        {
            configuration.IncludedTenantIds.ReplaceAll(filters.SelectedTenants);
        }

        if (filters.SelectedTags.Any())
        {
            configuration.IncludedTenantTags.ReplaceAll(filters.SelectedTags.Select(t => t.Value));
        }
    }
}
