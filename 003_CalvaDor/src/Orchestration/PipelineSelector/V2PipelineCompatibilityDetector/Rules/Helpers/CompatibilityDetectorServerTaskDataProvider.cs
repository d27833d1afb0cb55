/*
 * Supplies the facts a pipeline compatibility check needs about one server task: its manifest
 * variable set, process, environment, retention period, guided-failure flag, connectivity policy,
 * package actions, and the machines reached by the latest successful similar task. Most public
 * lookups first decide whether the task is a deployment or a runbook run, then load the matching
 * document from a read-only store. Tasks of any other kind get null, or an empty machine
 * collection. The similar-task answer is cached per task id inside the instance, so repeated calls
 * for one task query the history stores only on the first call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts;
using Octopus.Core.ExecutionsV2.Connectivity;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers
{
    /// <summary>
    /// Every store is injected and only read. The only state that grows is the similar-task cache,
    /// which is never cleared, so how long an instance lives decides how long a cached answer is
    /// reused.
    /// </summary>
    public class CompatibilityDetectorServerTaskDataProvider : ICompatibilityDetectorServerTaskDataProvider
    {
        /// <summary>
        /// History rows for deployments, queried by space, project and outcome to find the latest
        /// successful deployment without loading full deployment documents.
        /// </summary>
        private IReadOnlyDocumentStore<DeploymentHistory, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentHistoryDocumentStore;
        private readonly IServerTaskProcessProvider serverTaskProcessProvider;
        private readonly IReadOnlyDocumentStore<Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentDocumentStore;
        private readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore;
        private readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        private readonly IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
        private readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore;
        /// <summary>
        /// History rows for runbook runs, queried like deployment history but also filtered to a
        /// single runbook.
        /// </summary>
        private readonly IReadOnlyDocumentStore<RunbookRunHistory, CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns.RunbookRunId> runbookRunHistoryDocumentStore;
        private readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore;

        /// <summary>
        /// Keyed by the task's string id. Misses are cached too: an empty collection with a null
        /// task id is stored like any other result, so a task with no successful predecessor is not
        /// queried again.
        /// </summary>
        private ConcurrentDictionary<string, (ReferenceCollection DeployedToMachineIds, ServerTaskId FoundInServerTaskId)>
            DeployedToMachineIdsOfMostRecentSuccessfulSimilarTaskByServerTaskId;

        public CompatibilityDetectorServerTaskDataProvider(
            IReadOnlyDocumentStore<Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentDocumentStore,
            IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore,
            IServerTaskProcessProvider serverTaskProcessProvider,
            IReadOnlyDocumentStore<DeploymentHistory, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId>
                deploymentHistoryDocumentStore,
            IReadOnlyDocumentStore<RunbookRunHistory, CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns.RunbookRunId>
                runbookRunHistoryDocumentStore,
            IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore)
        {
            this.deploymentHistoryDocumentStore = deploymentHistoryDocumentStore;
            this.serverTaskProcessProvider = serverTaskProcessProvider;
            this.deploymentDocumentStore = deploymentDocumentStore;
            this.runbookRunDocumentStore = runbookRunDocumentStore;
            this.runbookDocumentStore = runbookDocumentStore;
            this.variableSetDocumentStore = variableSetDocumentStore;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
            this.runbookRunHistoryDocumentStore = runbookRunHistoryDocumentStore;
            this.releaseDocumentStore = releaseDocumentStore;
            DeployedToMachineIdsOfMostRecentSuccessfulSimilarTaskByServerTaskId = new ConcurrentDictionary<string, (ReferenceCollection DeployedToMachineIds, ServerTaskId FoundInServerTaskId)>();
        }

        /// <summary>
        /// The deployment arm is tested before the runbook-run arm. A task of neither kind falls to
        /// the discard arm and yields null rather than an error.
        /// </summary>
        public async Task<VariableSet?> GetManifestVariableSet(ServerTask serverTask, CancellationToken cancellationToken)
            => serverTask switch
            {
                _ when serverTask.IsDeployment() => await GetManifestVariableSetForDeployment(serverTask, cancellationToken),
                _ when serverTask.IsRunbookRun() => await GetManifestVariableSetForRunbookRun(serverTask, cancellationToken),
                _ => null
            };

        private async Task<VariableSet?> GetManifestVariableSetForDeployment(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var deployment = await deploymentDocumentStore.GetOrNullAsync(serverTask.GetDeploymentId(), cancellationToken);
            // The null-conditional covers two cases at once: no deployment document for the task's
            // id, and a deployment that has no manifest variable set id. Either way the variable
            // set store is not touched.
            if (deployment?.ManifestVariableSetId == null)
            {
                return null;
            }
            // The stored id is wrapped in the identifier type the variable set store is keyed by.
            // A dangling id still yields null through GetOrNullAsync.
            return await variableSetDocumentStore.GetOrNullAsync(new VariableSetDatabaseId(deployment.ManifestVariableSetId), cancellationToken);
        }

        private async Task<VariableSet?> GetManifestVariableSetForRunbookRun(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var runbookRun = await runbookRunDocumentStore.GetOrNullAsync(serverTask.GetRunbookRunId(), cancellationToken);
            // Same two-case guard as the deployment path: a missing run or a run without a
            // manifest id both return null.
            if (runbookRun?.ManifestVariableSetId == null)
            {
                return null;
            }
            return await variableSetDocumentStore.GetOrNullAsync(new VariableSetDatabaseId(runbookRun.ManifestVariableSetId), cancellationToken);
        }

        /// <summary>
        /// No deployment or runbook check happens here. What other task kinds get is left entirely
        /// to the process provider.
        /// </summary>
        public async Task<IProcess?> GetProcess(ServerTask serverTask, CancellationToken cancellationToken)
            => await serverTaskProcessProvider.GetProcess(serverTask, cancellationToken);

        /// <summary>
        /// The environment id is read straight off the deployment or runbook run document. A
        /// missing document gives null, the same as an unsupported task kind.
        /// </summary>
        public async Task<DeploymentEnvironmentId?> GetEnvironmentId(ServerTask serverTask, CancellationToken cancellationToken)
            => serverTask switch
            {
                _ when serverTask.IsDeployment() => (await deploymentDocumentStore.GetOrNullAsync(serverTask.GetDeploymentId(), cancellationToken))?.EnvironmentId,
                _ when serverTask.IsRunbookRun() => (await runbookRunDocumentStore.GetOrNullAsync(serverTask.GetRunbookRunId(), cancellationToken))?.EnvironmentId,
                _ => null
            };

        public async Task<DeploymentEnvironmentBase?> GetEnvironment(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var environmentId = await GetEnvironmentId(serverTask, cancellationToken);
            // Reusing GetEnvironmentId means a null from any cause (wrong kind, missing document,
            // unset id) stops here before the environment store is queried.
            return environmentId == null
                ? null
                : await deploymentEnvironmentDocumentStore.GetOrNullAsync(environmentId.Value, cancellationToken);
        }

        /// <summary>
        /// A null result cannot tell apart an unsupported task kind, a missing document, and a
        /// document whose retention period is unset.
        /// </summary>
        public async Task<RetentionPeriod?> GetRetentionPeriod(ServerTask serverTask, CancellationToken cancellationToken)
            => serverTask switch
            {
                _ when serverTask.IsDeployment() => await GetRetentionPeriodForDeployment(serverTask, cancellationToken),
                _ when serverTask.IsRunbookRun() => await GetRetentionPeriodForRunbookRun(serverTask, cancellationToken),
                _ => null
            };

        private async Task<RetentionPeriod?> GetRetentionPeriodForDeployment(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var deployment = await deploymentDocumentStore.GetOrNullAsync(serverTask.GetDeploymentId(), cancellationToken);
            return deployment?.TentacleRetentionPeriod;
        }

        private async Task<RetentionPeriod?> GetRetentionPeriodForRunbookRun(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var runbookRun = await runbookRunDocumentStore.GetOrNullAsync(serverTask.GetRunbookRunId(), cancellationToken);
            return runbookRun?.TentacleRetentionPeriod;
        }


        /// <summary>
        /// The result has three states. True or false comes from the document's UseGuidedFailure,
        /// and null means the task kind is unsupported or its document is missing. Callers must not
        /// read null as false.
        /// </summary>
        public async Task<bool?> GetGuidedFailure(ServerTask serverTask, CancellationToken cancellationToken)
            => serverTask switch
            {
                _ when serverTask.IsDeployment() => await GetGuidedFailureForDeployment(serverTask, cancellationToken),
                _ when serverTask.IsRunbookRun() => await GetGuidedFailureForRunbook(serverTask, cancellationToken),
                _ => null
            };

        private async Task<bool?> GetGuidedFailureForRunbook(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var runbookRun = await runbookRunDocumentStore.GetOrNullAsync(serverTask.GetRunbookRunId(), cancellationToken);
            return runbookRun?.UseGuidedFailure;
        }

        private async Task<bool?> GetGuidedFailureForDeployment(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var deployment = await deploymentDocumentStore.GetOrNullAsync(serverTask.GetDeploymentId(), cancellationToken);
            return deployment?.UseGuidedFailure;
        }

        /// <summary>
        /// The two task kinds take their policy from different places. A runbook run may carry its
        /// own policy and otherwise falls back to its runbook. A deployment always uses the
        /// release's deployment settings, never a value on the deployment itself.
        /// </summary>
        public async Task<DeploymentConnectivityPolicy?> GetConnectivityPolicy(ServerTask serverTask, CancellationToken cancellationToken) =>
            serverTask switch
            {
                _ when serverTask.IsDeployment() => await GetConnectivityPolicyForDeployment(serverTask, cancellationToken),
                _ when serverTask.IsRunbookRun() => await GetConnectivityPolicyForRunbook(serverTask, cancellationToken),
                _ => null
            };

        /// <summary>
        /// A null process returns null, while a process with no matching actions returns an empty
        /// list, so callers can tell the two apart. The five categories are appended in a fixed
        /// order with no de-duplication. An action returned by more than one of these process
        /// queries therefore appears once per query.
        /// </summary>
        public async Task<List<DeploymentAction>?> GetPackageActions(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var process = await serverTaskProcessProvider.GetProcess(serverTask, cancellationToken);
            if (process == null)
            {
                return null;
            }

            var packageActions = new List<DeploymentAction>();
            packageActions.AddRange(process.GetEnabledActionsWithExternalGitRepositoryDependency());
            packageActions.AddRange(process.GetEnabledActionsWithProjectGitRepositoryDependency());
            packageActions.AddRange(process.GetEnabledActionsFromStepPackages());
            packageActions.AddRange(process.GetEnabledActionsWithProjectGitRepositoryHelmValues());
            packageActions.AddRange(process.GetEnabledPackageActions());

            return packageActions;
        }

        private async Task<DeploymentConnectivityPolicy?> GetConnectivityPolicyForRunbook(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var runbookRun = await runbookRunDocumentStore.GetAsync(serverTask.GetRunbookRunId(), cancellationToken);

            // A policy set on the run itself takes precedence. The runbook document is loaded only
            // when the run's policy is null.
            if (runbookRun.ConnectivityPolicy is not null)
            {
                return runbookRun.ConnectivityPolicy;
            }

            // The run stores the runbook id in a raw form. It is wrapped in RunbookDatabaseId to
            // match the key type of the runbook store.
            var runbook = await runbookDocumentStore.GetAsync(new RunbookDatabaseId(runbookRun.RunbookId), cancellationToken);
            return runbook.ConnectivityPolicy;
        }

        private async Task<DeploymentConnectivityPolicy?> GetConnectivityPolicyForDeployment(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var deploy = await deploymentDocumentStore.GetAsync(serverTask.GetDeploymentId(), cancellationToken);
            // A deployment is two reads away from its policy: the deployment gives the release id,
            // and the release holds the deployment settings.
            var release = await releaseDocumentStore.GetAsync(deploy.ReleaseId, cancellationToken);
            return release.DeploymentSettings.ConnectivityPolicy;
        }

#pragma warning disable CS1573
        public async Task<(
            ReferenceCollection machineIds,
            ServerTaskId? serverTaskId)> DeployedToMachineIdsOfMostRecentSuccessfulSimilarTask(
                ServerTask serverTask,
                CancellationToken cancellationToken)
#pragma warning restore CS1573
        {
            // A hit returns the stored tuple as it is, including a cached empty result with a null
            // task id.
            if (DeployedToMachineIdsOfMostRecentSuccessfulSimilarTaskByServerTaskId.TryGetValue(serverTask.Id, out var cachedResult))
            {
                return cachedResult;
            }

            // Two concurrent first calls for the same id can both miss the cache and both run the
            // queries. The indexer assignment below lets the later write win, and does not throw
            // on a duplicate key as Add would.
            var result = await FindDeployedToMachineIdsOfMostRecentSuccessfulSimilarServerTask(serverTask, cancellationToken);
            DeployedToMachineIdsOfMostRecentSuccessfulSimilarTaskByServerTaskId[serverTask.Id] = result;

            return result;
        }

#pragma warning disable CS1573
        /// <summary>
        /// Picks the history query by task kind. Tasks that are neither deployments nor runbook
        /// runs get the same empty result as "nothing found".
        /// </summary>
        private async Task<(
            ReferenceCollection DeployedToMachineIds,
            ServerTaskId? FoundInServerTaskId)> FindDeployedToMachineIdsOfMostRecentSuccessfulSimilarServerTask(
                ServerTask serverTask,
                CancellationToken cancellationToken)
#pragma warning restore CS1573
            => serverTask switch
            {
                _ when serverTask.IsDeployment() => await DeployedToMachineIdsOfMostRecentSuccessfulDeployment(serverTask, cancellationToken),
                _ when serverTask.IsRunbookRun() => await DeployedToMachineIdsOfMostRecentSuccessfulRunbook(serverTask, cancellationToken),
                _ => (new ReferenceCollection(), FoundInServerTaskId: null)
            };

#pragma warning disable CS1573
        private async Task<(
            ReferenceCollection DeployedToMachineIds,
            ServerTaskId? FoundInServerTaskId)> DeployedToMachineIdsOfMostRecentSuccessfulDeployment(
                ServerTask serverTask,
                CancellationToken cancellationToken)
#pragma warning restore CS1573
        {
            // A "similar" deployment is any successful deployment in the same space and project,
            // whatever its environment or release. Sorting by CompletedTime descending and taking
            // the first gives the most recent one. For example, if three successful deployments
            // finished first, second and third, the third one's id is chosen. When no row matches,
            // the result is null.
            var deploymentId = await deploymentHistoryDocumentStore.Query()
                .Where(x => x.SpaceId == serverTask.SpaceId && x.ProjectId == serverTask.ProjectId)
                .Where(x => x.TaskState == ServerTaskState.Success)
                .OrderByDescending(x => x.CompletedTime)
                .Select(x => x.Id)
                .FirstOrDefaultAsync(cancellationToken);

            if (deploymentId == null)
            {
                return (new ReferenceCollection(), FoundInServerTaskId: null);
            }

            // A history row does not guarantee that the full deployment document still exists.
            // When it is gone, the method reports "nothing found" instead of failing.
            var deployment = await deploymentDocumentStore.GetOrNullAsync(deploymentId, cancellationToken);
            if (deployment == null)
            {
                return (new ReferenceCollection(), FoundInServerTaskId: null);
            }

            // The machine ids come from the deployment document, not from the history row. The
            // deployment's TaskId is converted to a ServerTaskId so callers learn which task the
            // machines came from.
            return (deployment.DeployedToMachineIds, deployment.TaskId.ToServerTaskId());
        }

#pragma warning disable CS1573
        private async Task<(
            ReferenceCollection DeployedToMachineIds,
            ServerTaskId? FoundInServerTaskId)> DeployedToMachineIdsOfMostRecentSuccessfulRunbook(
                ServerTask serverTask,
                CancellationToken cancellationToken)
#pragma warning restore CS1573
        {
            // Unlike the deployment query, this one also matches RunbookId. Runs of other runbooks
            // in the same project never count as similar, even when they are newer.
            var runbookRunId = await runbookRunHistoryDocumentStore.Query()
                .Where(x => x.SpaceId == serverTask.SpaceId && x.ProjectId == serverTask.ProjectId)
                .Where(x => x.RunbookId == serverTask.RunbookId)
                .Where(x => x.TaskState == ServerTaskState.Success)
                .OrderByDescending(x => x.CompletedTime)
                .Select(x => x.Id)
                .FirstOrDefaultAsync(cancellationToken);

            // No successful run of this runbook exists yet, so the method returns an empty
            // collection and no source task.
            if (runbookRunId == null)
            {
                return (new ReferenceCollection(), FoundInServerTaskId: null);
            }

            // As with deployments, the run document may be missing even though its history row
            // exists. That case is also reported as "nothing found".
            var runbookRun = await runbookRunDocumentStore.GetOrNullAsync(runbookRunId.Value, cancellationToken);
            if (runbookRun == null)
            {
                return (new ReferenceCollection(), FoundInServerTaskId: null);
            }

            // Returns the machines this run reached, paired with the id of the task that produced
            // them.
            return (runbookRun.DeployedToMachineIds, runbookRun.TaskId.ToServerTaskId());
        }
    }
}
