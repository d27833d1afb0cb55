/*
 * Works out which other projects a set of common template changes would affect. A project counts
 * when it includes the changed library variable set and is connected to the changed tenant.
 * Projects are indexed by included set and by connected tenant, and each change intersects the two
 * groups. The result is a deduplicated total, a name-sorted sample of at most ten projects, and
 * the number left out of the sample.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Projects.Bff;

public static class ProjectsAffectedByCommonTemplateChanges
{
    /// <summary>
    /// Caps how many affected project names are returned; the rest are reported only as a count.
    /// </summary>
    const int SampleSize = 10;

    public static GetProjectsAffectedByChangeBffResponse Determine(
        ProjectId requestProjectId,
        IReadOnlyCollection<Project> projects,
        IReadOnlyCollection<Tenant> tenants,
        IReadOnlyCollection<ChangedCommonTemplateSet> changes)
    {
        // Maps ids back to projects so names can be shown; ToDictionary throws on duplicate
        // project ids.
        var projectsLookup = projects.ToDictionary(p => p.Id.ToProjectId());
        var projectsGroupedBySet = GroupProjectsByIncludedSet(projects);
        var projectsGroupedByTenant = GroupProjectsByConnectedTenant(tenants);

        // A HashSet means a project hit by several changes is counted once.
        var affectedProjects = new HashSet<ProjectId>();
        foreach (var change in changes)
        {
            // A change whose set no project includes, or whose tenant has no connected projects,
            // cannot affect anything and is skipped.
            if (!projectsGroupedBySet.TryGetValue(change.SetId, out var projectsIncludingSet) ||
                !projectsGroupedByTenant.TryGetValue(change.TenantId, out var projectsConnectedToTenant))
                continue;

            // IntersectWith mutates its receiver, so the grouped set is copied first; otherwise
            // later changes would see a shrunken group. Example: set A projects {P1,P2}, tenant T
            // projects {P2,P3}, intersection {P2}.
            var intersection = new HashSet<ProjectId>(projectsIncludingSet);
            intersection.IntersectWith(projectsConnectedToTenant);
            foreach (var projectId in intersection)
                affectedProjects.Add(projectId);
        }

        // The requesting project is excluded from both the total and the sample.
        affectedProjects.Remove(requestProjectId);

        // Example: 13 affected projects give 10 names, sorted by name, with hiddenProjectsCount 13
        // - 10 = 3.
        var sampleNames = affectedProjects
            .Where(id => projectsLookup.ContainsKey(id))
            .Select(id => new AffectedProject(id, projectsLookup[id].Name))
            .OrderBy(p => p.Name)
            .Take(SampleSize)
            .ToArray();

        return new GetProjectsAffectedByChangeBffResponse(
            totalCount: affectedProjects.Count,
            displayedProjects: sampleNames,
            hiddenProjectsCount: affectedProjects.Count - sampleNames.Length);
    }

    /// <summary>
    /// Each project is listed under every set it includes; repeated set ids within a project
    /// collapse in the HashSet.
    /// </summary>
    static IReadOnlyDictionary<LibraryVariableSetId, HashSet<ProjectId>> GroupProjectsByIncludedSet(
        IEnumerable<Project> projects)
    {
        return projects
            .SelectMany(p => p.IncludedLibraryVariableSetIds.Select(setId => (SetId: setId.ToLibraryVariableSetId(), ProjectId: p.Id.ToProjectId())))
            .GroupBy(link => link.SetId, link => link.ProjectId)
            .ToDictionary(group => group.Key, group => group.ToHashSet());
    }

    /// <summary>
    /// Each tenant id maps to the projects it is connected to, built from GetConnectedProjectIds.
    /// </summary>
    static IReadOnlyDictionary<TenantId, HashSet<ProjectId>> GroupProjectsByConnectedTenant(
        IEnumerable<Tenant> tenants)
    {
        return tenants
            .SelectMany(t => t.GetConnectedProjectIds().Select(projectId => (TenantId: t.Id.ToTenantId(), ProjectId: projectId)))
            .GroupBy(link => link.TenantId, link => link.ProjectId)
            .ToDictionary(group => group.Key, group => group.ToHashSet());
    }

    /// <summary>
    /// Builds an AffectedProject from a project's converted id and its name.
    /// </summary>
    static AffectedProject Affected(Project project) => new(project.Id.ToProjectId(), project.Name);
}
