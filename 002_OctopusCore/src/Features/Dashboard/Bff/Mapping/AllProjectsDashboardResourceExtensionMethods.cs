/*
 * Groups a list of projects by project group, wrapping each raw string group id in a
 * ProjectGroupId so that the grouping keys are of that type.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.ProjectGroups;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Dashboard.Bff.Mapping;

public static class AllProjectsDashboardResourceExtensionMethods
{
    public static IEnumerable<IGrouping<ProjectGroupId, Project>> GroupByProjectGroupId(
        this List<Project> source)
    {
        return source.GroupBy(project => TinyType<string>.Create<ProjectGroupId>(project.ProjectGroupId));
    }
}
