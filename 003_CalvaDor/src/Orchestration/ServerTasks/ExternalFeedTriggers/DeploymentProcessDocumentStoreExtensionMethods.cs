/*
 * Gathers the deployment processes for a set of projects by their persistence type.
 * Database-backed projects are fetched in one batch by IDs derived from the project ID. Git-backed
 * projects are fetched one at a time from their default branch. A Git fetch that throws is logged
 * to that project's trigger log and the project is left out, so one bad repository does not fail
 * the whole lookup. Projects with neither settings type get no ID and produce nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Orchestration.Logging.ProjectTrigger;

namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers;

static class DeploymentProcessDocumentStoreExtensionMethods
{
    /// <summary>
    /// Git results come first in the returned sequence, followed by the database results; both are
    /// fully fetched before the deferred Concat is returned.
    /// </summary>
    internal static async Task<IEnumerable<DeploymentProcess>> GetDeploymentProcessesForProjects(this IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore, IReadOnlyCollection<Project> projects, ITriggerLogs triggerLogs, CancellationToken ct)
    {
        var dbDeploymentProcessIds = GetDeploymentProcessIdsForDatabase(projects);
        var deploymentProcessesFromDb = await deploymentProcessStore.TryGetManyAsync(dbDeploymentProcessIds, ct);

        var gitDeploymentProcessIds = GetDeploymentProcessIdsForGit(projects);
        var deploymentProcessesStoredInGit = await GetDeploymentProcessesFromGit(deploymentProcessStore, projects, triggerLogs, gitDeploymentProcessIds, ct);

        var deploymentProcesses = deploymentProcessesStoredInGit.Concat(deploymentProcessesFromDb);
        return deploymentProcesses;
    }

    static async Task<DeploymentProcess[]> GetDeploymentProcessesFromGit(IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
        IReadOnlyCollection<Project> projects, ITriggerLogs triggerLogs, DeploymentProcessGitId[] deploymentProcessGitIds, CancellationToken ct)
    {
        // Capacity is the total project count, an upper bound because only the Git-backed subset
        // produces IDs.
        var deploymentProcesses = new List<DeploymentProcess>(projects.Count);
        foreach (var deploymentProcessGitId in deploymentProcessGitIds)
        {
            try
            {
                // Each fetch is awaited in turn, so Git reads run sequentially rather than in
                // parallel.
                deploymentProcesses.Add(await deploymentProcessStore.GetAsync(deploymentProcessGitId, ct));
            }
            catch (Exception ex)
            {
                // We do not want to trigger any releases if we cannot get the DeploymentProcess from Git
                var log = triggerLogs.GetLogForProject(deploymentProcessGitId.ProjectId);
                // The error line carries only the message; the verbose entry keeps the full
                // exception for diagnosis.
                log.Error($"Unable to retrieve deployment process from Git: {ex.Message}");
                log.Verbose(ex);
            }
        }

        return deploymentProcesses.ToArray();
    }

    static DeploymentProcessGitId[] GetDeploymentProcessIdsForGit(IEnumerable<Project> projects)
    {
        // The ID is bound to the default branch, so the process is read only from that branch.
        return projects
            .Where(p => p.PersistenceSettings is GitPersistenceSettings)
            .Select(p => new DeploymentProcessGitId(p.Id.ToProjectId(), ((GitPersistenceSettings)p.PersistenceSettings).DefaultBranch))
            .ToArray();
    }

    static DeploymentProcessDatabaseId[] GetDeploymentProcessIdsForDatabase(IEnumerable<Project> projects)
    {
        // The database ID is computed from the project ID alone, with no store lookup.
        return projects
            .Where(p => p.PersistenceSettings is DatabasePersistenceSettings)
            .Select(p => DeploymentProcessDatabaseId.DeriveDatabaseIdFromProjectId(p.Id.ToProjectId()))
            .ToArray();
    }
}
