using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Dashboard.Bff;

public partial class GetInitialProjectsDashboardBffRequestHandler
{
    /// <summary>
    /// The projects the dashboard shows, ordered by name. The configuration narrows them as the
    /// dashboard does: the included projects together with the projects of the included groups,
    /// then only those carrying the included tags (no inclusion means every project). The filters
    /// then keep a project whose name holds the search text, or whose group matched it by name.
    /// </summary>
    async Task<List<Project>> LoadProjects(Octopus.Core.Model.Dashboards.DashboardConfiguration configuration, ProjectsFilters filters, CancellationToken cancellationToken)
    {
        IEnumerable<Project> projects = await projectDocumentStore.Query().ToListAsync(cancellationToken);

        if (configuration.IncludedProjectIds.Count > 0 || configuration.IncludedProjectGroupIds.Count > 0)
            projects = projects.Where(p => configuration.IncludedProjectIds.Contains(p.Id.ToProjectId()) || configuration.IncludedProjectGroupIds.Contains(p.ProjectGroupId));

        if (configuration.IncludedProjectTags.Count > 0)
        {
            var tagProjectIds = await dbContextProvider.GetProjectIdsMatchingTags(configuration.IncludedProjectTags.Select(tag => tag.ToTagCanonicalId()).ToArray(), cancellationToken);
            projects = projects.Where(p => tagProjectIds.Contains(p.Id));
        }

        if (!string.IsNullOrWhiteSpace(filters.NameQuery))
            projects = projects.Where(p => p.Name.Contains(filters.NameQuery, StringComparison.OrdinalIgnoreCase) || filters.ProjectGroupIds.Contains(p.ProjectGroupId));

        return projects.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
