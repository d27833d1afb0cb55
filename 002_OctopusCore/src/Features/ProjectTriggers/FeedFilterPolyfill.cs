/*
 * Fills in missing deployment action slugs on the packages of feed-filtered project triggers. For
 * each trigger it loads the owning project and picks a deployment process from the project's
 * persistence settings: the default Git branch, or a database id derived from the project id. It
 * then rewrites the filter's package list in place, resolving each slug-less package by its action
 * id. The boolean result tells callers whether the list was rewritten, and failures are logged and
 * reported as false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;
using Serilog;

namespace Octopus.Core.Features.ProjectTriggers;

public class FeedFilterPolyfill : IFeedFilterPolyfill
{
    readonly IReadOnlyDocumentStore<Project, string> projectStore;
    readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
    readonly ILogger log;

    public FeedFilterPolyfill(
        IReadOnlyDocumentStore<Project, string> projectStore,
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
        ILogger log
    )
    {
        this.projectStore = projectStore;
        this.deploymentProcessStore = deploymentProcessStore;
        this.log = log;
    }

    public async Task<IEnumerable<(ProjectTrigger, bool)>> TryToPolyfill(
        IEnumerable<ProjectTrigger> projectTriggers,
        CancellationToken cancellationToken)
    {
        // Materializes the lazy sequence, so every trigger has been processed one after another
        // before the task completes; the pairs hold the same trigger objects, mutated where
        // polyfilled.
        return await PolyfillAllProjectTriggers(projectTriggers, cancellationToken).ToArrayAsync(cancellationToken);
    }

    async IAsyncEnumerable<(ProjectTrigger, bool)> PolyfillAllProjectTriggers(
        IEnumerable<ProjectTrigger> projectTriggers,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        foreach (var projectTrigger in projectTriggers)
        {
            yield return (projectTrigger, await TryToPolyfill(projectTrigger, cancellationToken));
        }
    }

    public async Task<bool> TryToPolyfill(ProjectTrigger projectTrigger, CancellationToken cancellationToken)
    {
        try
        {
            // Only feed filters carry slug packages, so any other filter type is left untouched
            // and reported as false.
            if (projectTrigger.Filter is not FeedFilter feedFilter)
            {
                return false;
            }

            // Skips the store lookups when every package already has a slug, so true means at
            // least one package lacked one, not that each such package was resolved.
            if (!feedFilter.Packages.Any(p => p.DeploymentActionSlug == null))
            {
                return false;
            }

            var project = await projectStore.GetAsync(projectTrigger.ProjectId.Value, cancellationToken);
            var deploymentProcess = await GetDeploymentProcess(project, cancellationToken);

            // Replaces the list on the trigger's own filter object and drops packages whose action
            // can't be found. Example: [A with slug, B without slug matching an action, C without
            // slug matching none] becomes [A, B carrying that action's slug].
            feedFilter.Packages = feedFilter.Packages
                .Select(package => PolyfillPackage(package, deploymentProcess))
                .WhereNotNull()
                .ToList();

            return true;
        }
        catch (Exception ex)
        {
            // Any exception, such as an unknown persistence settings type or a failed lookup, is
            // logged with the trigger's name and id rather than thrown; Packages is unchanged
            // because the assignment happens only after the new list is complete.
            log.Error(
                ex,
                "Failed to polyfill project trigger packages for project trigger '{ProjectTriggerName}' (Id: {ProjectTriggerId}).",
                projectTrigger.Name,
                projectTrigger.Id
            );
            return false;
        }
    }

    private static DeploymentActionSlugPackage? PolyfillPackage(
        DeploymentActionSlugPackage package,
        DeploymentProcess deploymentProcess)
    {
        if (package.DeploymentActionSlug != null)
        {
            return package;
        }

        // The first resolved action whose identity matches the package's stored action id supplies
        // the slug.
        var deploymentAction =
            deploymentProcess.GetAllResolvedActions().FirstOrDefault(a => a.IsMatch(package.DeploymentActionId));
        if (deploymentAction != null)
        {
            return new DeploymentActionSlugPackage(deploymentAction.Slug.ToDeploymentActionSlug(), package.PackageReference);
        }

        // Null tells the caller's WhereNotNull to drop this package.
        return null;
    }

    private async Task<DeploymentProcess> GetDeploymentProcess(Project project, CancellationToken cancellationToken)
    {
        switch (project.PersistenceSettings)
        {
            case GitPersistenceSettings gitPersistenceSettings:
                // Git-stored projects resolve against the default branch's process, so an action
                // that exists only on another branch finds no match and its package is dropped.
                return await deploymentProcessStore.GetAsync(
                    new DeploymentProcessGitId(project.Id.ToProjectId(), gitPersistenceSettings.DefaultBranch),
                    cancellationToken);
            case DatabasePersistenceSettings:
                return await deploymentProcessStore.GetAsync(
                    DeploymentProcessDatabaseId.DeriveDatabaseIdFromProjectId(project.Id.ToProjectId()),
                    cancellationToken);
            // Any other settings type throws, which TryToPolyfill catches and reports as false.
            default:
                throw new ShouldNeverHappen.ThisShouldNeverHappenException(
                    typeof(PersistenceSettings),
                    "Encountered an unknown persistence settings type.",
                    "2024-04-24");
        }
    }
}
