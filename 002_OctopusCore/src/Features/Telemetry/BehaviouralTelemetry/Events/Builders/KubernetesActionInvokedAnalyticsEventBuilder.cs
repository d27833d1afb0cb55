/*
 * Turns a Kubernetes action event into one telemetry event describing how the action ran and where
 * its YAML came from. The public Build loads the execution's manifest variable set and gives up
 * without it. It then resolves execution info from a deployment target or a worker and passes the
 * resulting properties to the private Build. The private Build reads action settings, fetches the
 * release or runbook snapshot and the project to extract Git details, counts packages and
 * assembles the event.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.ExtensionMethods;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders
{
    public class KubernetesActionInvokedAnalyticsEventBuilder : ActionInvokedAnalyticsEventBuilderBase<KubernetesActionInvokedAnalyticsEvent>
    {
        /// <summary>
        /// These stores cover lookups the base class does not make; the project store is also
        /// handed to the base.
        /// </summary>
        private readonly IReadOnlyDocumentStore<Project, string> projectStore;
        private readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseStore;
        private readonly IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore;
        private readonly IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetStore;
        private readonly IReadOnlyDocumentStore<DeploymentTarget, string> targetStore;
        private readonly IReadOnlyDocumentStore<Worker, string> workerStore;

        public KubernetesActionInvokedAnalyticsEventBuilder(IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
            IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentStore, 
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
            IReadOnlyDocumentStore<RunbookRun, string> runbookStore,
            IReadOnlyDocumentStore<Project, string> projectStore,
            IReadOnlyDocumentStore<Lifecycle, string> lifecycleStore,
            IReadOnlyDocumentStore<Release, ReleaseId> releaseStore,
            IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore,
            IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetStore,
            IReadOnlyDocumentStore<DeploymentTarget, string> targetStore,
            IReadOnlyDocumentStore<Worker, string> workerStore,
            IClock clock) : base(deploymentProcessStore, deploymentStore, runbookProcessStore, runbookStore, projectStore, lifecycleStore, clock)
        {
            this.projectStore = projectStore;
            this.releaseStore = releaseStore;
            this.runbookSnapshotStore = runbookSnapshotStore;
            this.variableSetStore = variableSetStore;
            this.targetStore = targetStore;
            this.workerStore = workerStore;
        }

        protected override async Task<IReadOnlyList<KubernetesActionInvokedAnalyticsEvent>> Build(IExecution deployment, string id,
            ActionEvent sourceEvent, DeploymentAction action, CancellationToken cancellationToken)
        {
            var variableSetDb = await variableSetStore.GetOrNullAsync(new VariableSetDatabaseId(deployment.ManifestVariableSetId), cancellationToken);
            var variableSet = variableSetDb?.Variables.ToDictionary();
            // With no variable set found, no event is produced and the list is empty.
            if (variableSet is null)
                return [];
            
            // A target is looked up only when the event names one; if the id is set but no target
            // exists, this is null and the worker path below is taken.
            var deploymentTarget = sourceEvent.DeploymentTargetId is not null ? await targetStore.GetOrNullAsync(sourceEvent.DeploymentTargetId.Value, cancellationToken) : null;
            // With a target, execution info is keyed by action name and target name; otherwise
            // only the action name is used.
            var executionInfo = deploymentTarget is not null ? 
                variableSet.GetExecutionInfo(action.Name, deploymentTarget.Name) : 
                variableSet.GetWorkerExecutionInfo(action.Name);
            
            // The worker is fetched only when the execution info carries a worker id.
            var worker =  executionInfo.WorkerId is not null ? await workerStore.GetOrNullAsync(executionInfo.WorkerId, cancellationToken) : null ;
            
            // Either machine may be null here.
            var executionInfoProperties = executionInfo.GetTelemetryProperties(deploymentTarget?.ToMachineInfo(), worker?.ToMachineInfo());
            // Wrapped in a one-element list to match the base signature.
            return [ await Build(deployment, id, sourceEvent, action, executionInfoProperties, cancellationToken) ];
        }
        
        private async Task<KubernetesActionInvokedAnalyticsEvent> Build(IExecution deployment, string id,
            ActionEvent sourceEvent, DeploymentAction action, ExecutionInfoProperties executionInfoProperties, CancellationToken cancellationToken)
        {
            var deploymentStrategy = GetPropertyValue(action, "Octopus.Action.KubernetesContainers.DeploymentStyle");
            var objectStatusCheckEnabled = GetPropertyValue(action, "Octopus.Action.Kubernetes.ResourceStatusCheck");
            var executionTimeout = GetPropertyValue(action, "Octopus.Action.Kubernetes.DeploymentTimeout");
            var waitForJobs = GetPropertyValue(action, "Octopus.Action.Kubernetes.WaitForJobs");
            var yamlSource = GetPropertyValue(action, "Octopus.Action.Script.ScriptSource");
            
            // Deployments resolve their release and runbook runs their runbook snapshot; any other
            // execution gets an empty id and no snapshot. The id is kept even when the store has
            // no record, so snapshotId can be set while snapshot is null.
            var (snapshotId, snapshot) = deployment is Deployment dep ? 
                await GetSnapshotFromDeployment(dep, cancellationToken) : 
                deployment is RunbookRun runbook ? 
                    await GetSnapshotFromRunbookRun(runbook, cancellationToken) : 
                    (string.Empty, null);
            
            var project = await projectStore.GetAsync(deployment.ProjectId.Value, cancellationToken);

            // The result may be null, so each Git field of the event is read with null
            // propagation.
            var gitActionDetails = GitManifestDataExtractor.GetGitActionDetails(snapshot, project,action);

            var variableSubstituted = false;

            // Counts every package reference on the action, container images included.
            var referencedPackagesCount = action.Packages.Count;
            
            // Only packages whose Properties hold Purpose equal to DockerImageReference count;
            // null Properties yields null, not true, so they are skipped. Three packages, two of
            // them image references, give 3 and 2.
            var referencedContainerImagesCount = action.Packages.Where(p => p.Properties?.ContainsKey("Purpose") ==true && p.Properties["Purpose"] == "DockerImageReference").Count();
            
            var lastPhase =  await IsLastPhase(deployment, cancellationToken);

            // Only the primary reference supplies commit, ref and repository source.
            var primaryGitReference = gitActionDetails?.GetPrimaryGitReference();
          
            // The release flag is true only when a Release was found. Without Git details, path
            // count falls back to 0, variables-in-paths to false and glob usage to the string
            // False.
            return new KubernetesActionInvokedAnalyticsEvent(  deployment.DeployedById.ToUserId(), Clock.GetUtcTime(), deployment.ProjectId, id, sourceEvent.ActionId, sourceEvent.ActionType, lastPhase, !sourceEvent.Failed, snapshot is Release, snapshotId, deploymentStrategy, objectStatusCheckEnabled, executionTimeout,
                 waitForJobs, gitActionDetails?.Url, gitActionDetails?.GitSource, primaryGitReference?.Commit, primaryGitReference?.Ref, gitActionDetails?.CredentialType,  primaryGitReference?.RepositorySource, yamlSource, gitActionDetails?.PathCount ?? 0, gitActionDetails?.VariablesInPaths ?? false, gitActionDetails?.GlobPathsUsed ?? "False", 
                variableSubstituted, referencedPackagesCount, referencedContainerImagesCount, executionInfoProperties);
        }

        /// <summary>
        /// Returns the release id even when no release is stored under it.
        /// </summary>
        private async Task<(string snapshotId, ISnapshot? snapshot)> GetSnapshotFromDeployment(Deployment deployment, CancellationToken cancellationToken)
        {
            var id = deployment.ReleaseId;
            var snapshot = await releaseStore.GetOrNullAsync(id, cancellationToken);
            return (id.Value, snapshot);
        }
        
        /// <summary>
        /// Returns the runbook snapshot id even when no snapshot is stored under it.
        /// </summary>
        private async Task<(string snapshotId, ISnapshot? snapshot)> GetSnapshotFromRunbookRun(RunbookRun runbookRun, CancellationToken cancellationToken)
        {
            var id = runbookRun.RunbookSnapshotId;
            var snapshot = await runbookSnapshotStore.GetOrNullAsync(id, cancellationToken);
            return (id, snapshot);
        }
    }
}
