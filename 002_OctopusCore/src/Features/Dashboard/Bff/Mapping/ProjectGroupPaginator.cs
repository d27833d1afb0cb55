/*
 * Splits a flat list of projects into name-ordered project groups and returns one page of them,
 * counting only projects toward the page size. Each group becomes rows, one per project or a
 * single placeholder row if it has none. Every row gets a running project count, the page is cut
 * by that count, and the surviving rows are regrouped by group id. Getter records supply ids and
 * names, so the same paging works for any project and group types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Dashboard.Bff.Mapping;


/// <summary>
/// One page entry: a group id and that group's projects on this page, which is empty when the group
/// has no projects.
/// </summary>
public record ProjectGroupReference<TProject>(ProjectGroupId ProjectGroupId, IEnumerable<TProject> Projects);

record EmptyProjectGroupReference(ProjectGroupId ProjectGroupId) : IPagedReference;

record ProjectReference<TProject>(TProject Project, ProjectGroupId ProjectGroupId) : IPagedReference;

/// <summary>
/// Pairs a row with the number of projects up to and including it, so a placeholder row repeats the
/// count of the project before it.
/// </summary>
record PagedResultAggregateTotal(int Count, IPagedReference Reference);

public record ProjectGetters<TProject>(Func<TProject, ProjectId> GetProjectId, Func<TProject, string> GetProjectName, Func<TProject, ProjectGroupId> GetProjectGroupId);

public record ProjectGroupGetters<TProjectGroup>(Func<TProjectGroup, ProjectGroupId> GetProjectGroupId, Func<TProjectGroup, string> GetGroupName);


public class ProjectGroupPaginator<TProject, TGroup>
{
    private readonly ProjectGroupGetters<TGroup> projectGroupGetters;
    private readonly ProjectGetters<TProject> projectGetters;

    public ProjectGroupPaginator(ProjectGroupGetters<TGroup> projectGroupGetters, ProjectGetters<TProject> projectGetters)
    {
        this.projectGroupGetters = projectGroupGetters;
        this.projectGetters = projectGetters;
    }
    
    public IEnumerable<ProjectGroupReference<TProject>> PaginateGroupsWithEmptyGroups(
        IReadOnlyList<TProject> projects,
        IReadOnlyList<TGroup> projectGroups,
        IPaginationRequest paginationRequest)
    {
        // Groups are sorted by name with the default string comparer, and projects within a group
        // case-insensitively. Projects whose group id matches no group are left out.
        var projectGroupReferences = projectGroups
            .OrderBy(projectGroupGetters.GetGroupName)
            .Select(projectGroup => new { ProjectGroupId = projectGroupGetters.GetProjectGroupId(projectGroup), ProjectsInGroup = projects.Where(project => projectGetters.GetProjectGroupId(project) == projectGroupGetters.GetProjectGroupId(projectGroup)).OrderBy(projectGetters.GetProjectName, StringComparer.CurrentCultureIgnoreCase).ToList() })
            .ToList()
            .SelectMany(group =>
            {
                if (group.ProjectsInGroup.Count == 0)
                {
                    IEnumerable<IPagedReference> emptyGroup = new List<IPagedReference>
                    {
                        new EmptyProjectGroupReference(group.ProjectGroupId)
                    };
                    return emptyGroup;
                }
                return group.ProjectsInGroup.Select(project =>
                    new ProjectReference<TProject>(project, group.ProjectGroupId)).AsEnumerable<IPagedReference>();
            })
            .Aggregate(new List<PagedResultAggregateTotal>(), (prev, current) =>
            {
                var prevCount = prev.Count > 0 ? prev[^1].Count : 0;
                // With Skip 2 and Take 2, the rows P1, P2, Empty, P3, P4 and P5 get counts 1, 2,
                // 2, 3, 4 and 5. Skipping while the count is at most 2 and taking while it is
                // below 5 keeps P3 and P4, and the empty group after P2 stays on the earlier page.
                // When Skip is 0 nothing is skipped, so leading empty groups with count 0 are
                // kept.
                var count = current is ProjectReference<TProject> ? prevCount + 1 : prevCount;
                prev.Add(new PagedResultAggregateTotal(count, current));
                return prev;
            })
            .SkipWhile(x =>
                paginationRequest.Skip == 0 ? x.Count < paginationRequest.Skip : x.Count <= paginationRequest.Skip)
            .TakeWhile(x => x.Count < paginationRequest.Skip + paginationRequest.Take + 1)
            .GroupBy(x => x.Reference.ProjectGroupId)
            .Select(group =>
            {
                var list = group.ToList();
                // An empty group yields exactly one placeholder row, so a one-row group holding
                // that placeholder maps to no projects.
                if (list is { Count: 1 })
                {
                    var item = list[0];
                    if (item is { Reference: EmptyProjectGroupReference })
                    {
                        return new ProjectGroupReference<TProject>(group.Key, Array.Empty<TProject>());
                    }
                }
                return new ProjectGroupReference<TProject>(group.Key, group.Select(x =>
                    x.Reference switch
                    {
                        ProjectReference<TProject> originalProject => originalProject.Project,
                        _ => throw new Exception("Empty Project Groups should never be contained within an existing group")
                    }));
            });
        
        // Paging and regrouping run only when the caller enumerates the result.
        return projectGroupReferences;
    }
}
