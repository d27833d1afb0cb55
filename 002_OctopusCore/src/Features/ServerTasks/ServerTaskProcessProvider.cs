/*
 * Finds the deployment or runbook process that a server task executes. A deployment task is
 * followed from its deployment to the release and then to the process under the release's snapshot
 * id; a runbook-run task is followed from its runbook run to its frozen runbook process. Any task
 * that is neither, or whose deployment, release or runbook run is missing, gives null.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using System.Threading.Tasks;
using System.Threading;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using System;
using Octopus.Core.Model;

namespace Octopus.Core.Features.ServerTasks
{
    public class ServerTaskProcessProvider : IServerTaskProcessProvider
    {
        readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore;
        readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;

        public ServerTaskProcessProvider(
            IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore,
            IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore,
            IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore)
        {
            this.deploymentDocumentStore = deploymentDocumentStore;
            this.runbookRunDocumentStore = runbookRunDocumentStore;
            this.releaseDocumentStore = releaseDocumentStore;
            this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
            this.runbookProcessDocumentStore = runbookProcessDocumentStore;
        }
        public async Task<IProcess?> GetProcess(ServerTask serverTask, CancellationToken cancellationToken)
        {
            // Deployment is tested first, so a task matching both checks resolves as a deployment.
            if (serverTask.IsDeployment())
                return await GetProcessForDeployment(serverTask, cancellationToken);

            if (serverTask.IsRunbookRun())
                return await GetProcessForRunbook(serverTask, cancellationToken);
            return null;
        }

        async Task<DeploymentProcess?> GetProcessForDeployment(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var deployment = await deploymentDocumentStore.GetOrNullAsync(serverTask.GetDeploymentId(), cancellationToken);
            if (deployment == null)
                return null;

            var release = await releaseDocumentStore.GetOrNullAsync(deployment.ReleaseId, cancellationToken);
            if (release == null)
                return null;

            // The process is looked up by the release's ProjectDeploymentProcessSnapshotId; unlike
            // the earlier lookups this uses GetAsync rather than GetOrNullAsync, so a missing
            // process is not turned into null here.
            return await deploymentProcessDocumentStore.GetAsync(release.ProjectDeploymentProcessSnapshotId, cancellationToken);
        }

        async Task<RunbookProcess?> GetProcessForRunbook(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var runbookRun = await runbookRunDocumentStore.GetOrNullAsync(serverTask.GetRunbookRunId(), cancellationToken);
            if (runbookRun == null)
                return null;

            // The run's FrozenRunbookProcessId is wrapped in a RunbookProcessDatabaseId to form
            // the store key, and as on the deployment path the final lookup uses GetAsync rather
            // than GetOrNullAsync.
            return await runbookProcessDocumentStore.GetAsync(new RunbookProcessDatabaseId(runbookRun.FrozenRunbookProcessId), cancellationToken);
        }
    }
}
