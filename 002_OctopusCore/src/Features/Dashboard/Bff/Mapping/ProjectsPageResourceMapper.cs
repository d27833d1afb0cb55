/*
 * Shapes projects-page data into per-project-group resources. Map indexes groups and environments
 * by id and collapses deployment summaries to one per project and environment pair. It then walks
 * the projects grouped by project group and emits each group's visible environments and total. For
 * each project it emits the logo link, the frozen flag and one deployment cell per environment.
 * ConvertDeploymentToResource copies a summary into resource form, measuring its duration against
 * the injected clock.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Dashboard.Bff.MessageContracts;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.ProjectGroups;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Shared.Util;
using Octopus.Time;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Dashboard.Bff.Mapping;

public class ProjectsPageResourceMapper(IClock clock)
{
    public List<ProjectsPageBffProjectGroupResource> Map(
        List<Project> projects,
        List<(ProjectGroup, ReferenceCollection<DeploymentEnvironmentId>)> projectGroups, // sorted
        Dictionary<string, int> projectGroupTotals,
        IReadOnlyList<StaticDeploymentEnvironment> environments,
        List<ProjectsPageDeployment> dashboardItemSummaries,
        HashSet<ProjectId> frozenProjectIds)
    {
        // Each project's group must appear exactly once in projectGroups; otherwise building this
        // dictionary or the later lookup by group key throws.
        var projectGroupLookup = projectGroups.ToDictionary(projectGroup => TinyType<string>.Create<ProjectGroupId>(projectGroup.Item1.Id));
        var environmentLookup = environments.ToDictionary(environment => TinyType<string>.Create<DeploymentEnvironmentId>(environment.Id));

        var deployments = dashboardItemSummaries
            .GroupBy(x =>
                new ProjectEnvironmentCompositeKey(x.ProjectId, x.EnvironmentId))
            .Select(x =>
            {
                // Each summary's environment must be present in environments, or the indexer
                // throws. Only the first summary in each project and environment group is kept, so
                // the input order decides which deployment is shown.
                var environment = environmentLookup[x.Key.EnvironmentId];
                var deployment = new ProjectsPageBffEnvironmentDeploymentResource(x.Key.EnvironmentId,
                    environment.Name,
                    ConvertDeploymentToResource(x.First()));
                return (x.Key, deployment);
            });

        // We precompute these deployments in a dictionary to allow optimal lookups
        var projectDeploymentsForEnvironmentMap = deployments.ToDictionary(x =>x.Key, x => x.deployment);

        var projectGroupResources = projects
            .GroupByProjectGroupId()
            .Select(groupedProjects =>
            {
                // The group's own environment ids are filtered to those present in
                // environmentLookup, so ids missing from the supplied environments are dropped
                // from the columns.
                var (projectGroup, environmentIds) = projectGroupLookup[groupedProjects.Key];
                var environmentResources = environmentIds
                    .Where(envId => environmentLookup.ContainsKey(envId))
                    .Select(x => new
                        ProjectsPageBffProjectGroupEnvironmentResource(x,
                            environmentLookup[x].Name));
                // A group with no entry in projectGroupTotals gets a total of 0, because
                // TryGetValue leaves the out value at its default.
                projectGroupTotals.TryGetValue(projectGroup.Id, out var total);
                return new ProjectsPageBffProjectGroupResource(
                    groupedProjects.Key,
                    projectGroup.Name,
                    groupedProjects
                        .Select(project =>
                        {
                            var projectId = TinyType<string>.Create<ProjectId>(project.Id);
                            // Only the logo route is used. It gets a cache-buster key from the
                            // project as its v token, so the logo URL changes when that key
                            // changes.
                            var links = Route.Api.ForSpace(project.SpaceId)
                                .ForProject(project.Id.ToProjectPath());
                            // Uses the same filter over the same collection as the group's
                            // environment columns, so each project gets one cell per column, in
                            // the same order.
                            var environmentIdsForProject = environmentIds.Where(envId => environmentLookup.ContainsKey(envId));
                            // When a project has no deployment in an environment, a cell with a
                            // null deployment is used. For example, a project deployed only to
                            // Dev, in a group showing Dev and Prod, gets a Dev cell with its
                            // deployment and a Prod cell with null.
                            return new ProjectsPageBffProjectResource(
                                projectId,
                                project.Name,
                                project.Slug,
                                UrlTemplate.Resolve(links.Logo, new { v = CacheBuster.MakeKey(project) }),
                                project.TenantedDeploymentMode,
                                project.IsDisabled,
                                environmentIdsForProject.Select(environmentId =>
                                    projectDeploymentsForEnvironmentMap
                                        .GetValueOrDefault(new ProjectEnvironmentCompositeKey(projectId, environmentId),
                                            new ProjectsPageBffEnvironmentDeploymentResource(
                                                environmentId,
                                                environmentLookup[environmentId].Name,
                                                null))),
                                frozenProjectIds.Contains(projectId));
                        }),
                        environmentResources,
                        total);
            });

        // The outer projection runs here. Group order follows the first appearance of each group
        // in projects, not the order of projectGroups.
        return projectGroupResources.ToList();
    }

    /// <summary>
    /// Duration runs from the summary's timing up to the clock's current UTC time and is formatted
    /// as a friendly string. IsCompleted and State are both derived from the item's task state.
    /// </summary>
    public ProjectsPageDeploymentResource? ConvertDeploymentToResource(ProjectsPageDeployment item)
    {
        return new ProjectsPageDeploymentResource()
        {
            Created = item.Created,
            DeploymentId = item.DeploymentId,
            TenantId = item.TenantId,
            Duration = item.GetDuration(clock.GetUtcTime()).FriendlyDuration(),
            ErrorMessage = item.ErrorMessage,
            HasWarningsOrErrors = item.HasWarningsOrErrors,
            QueueTime = item.QueueTime,
            StartTime = item.StartTime,
            CompletedTime = item.CompletedTime,
            ReleaseVersion = item.ReleaseVersion,
            IsCompleted = item.State.IsCompleted(),
            State = item.State.ToTaskState(),
            PendingInterruptionTypes = item.PendingInterruptionTypes.ToList()
        };
    }
}
