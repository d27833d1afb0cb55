/*
 * Builds one behavioural-telemetry event describing an Argo CD step that ran in a deployment or
 * runbook run. Build loads the execution's manifest variable set and reads the action's output
 * variables and worker location from it. It then finds the step that owns the action through the
 * release or runbook snapshot and its process, and reads that step's status from the server task
 * logs. It also works out the commit, sync and verification settings and packs everything into a
 * single event. An empty list is returned when the variable set or the owning step cannot be
 * found; the builder keeps no state beyond its injected stores and log lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.ExtensionMethods;
using Octopus.Core.Features.Kubernetes.ArgoCD.Execution;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Users;
using Octostache;
using CalvaDor.Extensibility.HostServices.Model;
using Octopus.Variables.Special;
using Environment = Octopus.Variables.Special.SpecialVariables.Environment;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders
{
    /// <summary>
    /// Turns an Argo CD action event into analytics events; the base class supplies the shared
    /// stores and the clock used for the event timestamp.
    /// </summary>
    public class ArgoCDActionInvokedAnalyticsEventBuilder : ActionInvokedAnalyticsEventBuilderBase<ArgoCDActionInvokedAnalyticsEvent>
    {
        /// <summary>
        /// Bundles every store this builder reads, including the release, runbook snapshot,
        /// variable set and server task stores that the base class is not given.
        /// </summary>
        private readonly ArgoCDActionInvokedAnalyticsEventDataSource dataSource;
        /// <summary>
        /// Supplies the task activity logs that the step status is read from.
        /// </summary>
        private readonly IServerLogLookup serverLogLookup;

        /// <summary>
        /// Passes the process, deployment, runbook, project and lifecycle stores from the data
        /// source to the base, so both layers read the same stores.
        /// </summary>
        public ArgoCDActionInvokedAnalyticsEventBuilder(ArgoCDActionInvokedAnalyticsEventDataSource dataSource, IServerLogLookup serverLogLookup, Octopus.Time.IClock clock)
            : base(dataSource.DeploymentProcessStore, dataSource.DeploymentStore, dataSource.RunbookProcessStore, dataSource.RunbookStore, dataSource.ProjectStore, dataSource.LifecycleStore, clock)
        {
            this.dataSource = dataSource;
            this.serverLogLookup = serverLogLookup;
        }

        /// <summary>
        /// Yields either no event or exactly one; nothing is emitted unless both the manifest
        /// variables and the step containing the action can be resolved.
        /// </summary>
        protected override async Task<IReadOnlyList<ArgoCDActionInvokedAnalyticsEvent>> Build(IExecution deployment, string id, ActionEvent sourceEvent, DeploymentAction action, CancellationToken cancellationToken)
        {
            // The manifest variable set holds the values and output variables captured for this
            // execution, and every field below except the step status is read from it.
            var variableSet = await dataSource.VariableSetStore.GetOrNullAsync(new VariableSetDatabaseId(deployment.ManifestVariableSetId), cancellationToken);
            var manifestVariableSetVariables = variableSet?.Variables.ToDictionary();
            if (manifestVariableSetVariables is null)
            {
                // A missing variable set means no data to report, so the action is skipped rather
                // than reported with blanks.
                return Array.Empty<ArgoCDActionInvokedAnalyticsEvent>();
            }

            var outputVariables = GetOutputVariables(manifestVariableSetVariables, action);
            // Looked up by action name; only its Location goes into the event.
            var executionInfo = manifestVariableSetVariables.GetWorkerExecutionInfo(action.Name);

            // A Deployment resolves through its release and deployment process, and a RunbookRun
            // through its runbook snapshot and frozen runbook process. Any other execution type
            // gives an empty id and no step, which ends in the empty result below. The first tuple
            // element is the release id or runbook snapshot id, and the snapshot object itself is
            // discarded.
            var (snapshotId, _, step) = deployment switch
            {
                Deployment typedDeployment => await GetSnapshotFromDeployment(typedDeployment, action, cancellationToken),
                RunbookRun typedDeployment => await GetSnapshotFromRunbookRun(typedDeployment, action, cancellationToken),
                _ => (string.Empty, null, null)
            };

            // Without the step the log status cannot be located, so no event is produced.
            if (step is null)
            {
                return Array.Empty<ArgoCDActionInvokedAnalyticsEvent>();
            }

            var activityStatus = await GetActivityStatus(deployment, step, action, cancellationToken);
            var isLast = await IsLastPhase(deployment, cancellationToken);
            // Counts only packages whose Purpose property is exactly "DockerImageReference"; for
            // example, packages with Purpose values DockerImageReference, DockerImageReference and
            // none give 2, and packages without properties are ignored.
            var packageCount = action.Packages.Count(p => p.Properties != null && p.Properties.ContainsKey("Purpose") && p.Properties["Purpose"] == "DockerImageReference");
            
            // Extract step verification method
            var stepVerificationMethod = manifestVariableSetVariables.Get(
                Octopus.Variables.Special.SpecialVariables.Action.ArgoCD.StepVerification.Method, 
                "CommitCreated"); // Default to CommitCreated if not specified
            // Evaluates the Argo CD commit method and sync mode for this action from the manifest
            // variables.
            var argoCDEval = ArgoCDEnvironmentEvaluation.From(manifestVariableSetVariables, action);
            var commitMethodConfiguration = new ArgoCDActionInvokedAnalyticsEvent.CommitMethodConfiguration(
                argoCDEval.CommitMethod);
            var triggerSyncConfiguration = new ArgoCDActionInvokedAnalyticsEvent.TriggerSyncConfiguration(
                argoCDEval.SyncMode);
            
            // The parent environment id defaults to null when the variable is absent; it is passed
            // with the execution's environment to decide whether a pull request is created and a
            // sync is triggered.
            var parentEnvironmentId = manifestVariableSetVariables.Get(Environment.ParentEnvironmentId, null).ToDeploymentEnvironmentId();
            var shouldCreatePullRequest = argoCDEval.ShouldCreatePullRequest(deployment.EnvironmentId, parentEnvironmentId);
            var shouldTriggerSync = argoCDEval.ShouldTriggerSync(deployment.EnvironmentId, parentEnvironmentId);

            // The event flags success as the negation of the source event's Failed flag, and
            // records whether the execution was a deployment rather than a runbook run.
            return new List<ArgoCDActionInvokedAnalyticsEvent>
            {
                new(
                    deployment.DeployedById.ToUserId(),
                    Clock.GetUtcTime(),
                    deployment.ProjectId,
                    deployment.EnvironmentId,
                    deployment.TenantId,
                    id,
                    sourceEvent.ActionId,
                    sourceEvent.ActionType,
                    isLast,
                    !sourceEvent.Failed,
                    outputVariables.GatewayIds,
                    outputVariables.MatchingApplications,
                    outputVariables.MatchingApplicationTotalSourceCounts,
                    outputVariables.MatchingApplicationMatchingSourceCounts,
                    outputVariables.UpdatedApplications,
                    outputVariables.UpdatedApplicationSourceCounts,
                    activityStatus,
                    outputVariables.TimeoutEnabled,
                    outputVariables.RetriesEnabled,
                    outputVariables.RetryCount,
                    executionInfo.Location,
                    snapshotId,
                    deployment is Deployment,
                    outputVariables.UpdatedImageCount,
                    outputVariables.GitUris,
                    packageCount,
                    new ArgoCDActionInvokedAnalyticsEvent.StepVerificationConfiguration(stepVerificationMethod),
                    commitMethodConfiguration,
                    shouldCreatePullRequest,
                    triggerSyncConfiguration,
                    shouldTriggerSync
                )
            };
        }

        /// <summary>
        /// Groups the action's output variables so Build can pass them to the event constructor
        /// field by field.
        /// </summary>
        private record ArgoCDActionOutputVariables(
            ArgoCDGatewayId[] GatewayIds,
            string[] MatchingApplications,
            string[] MatchingApplicationTotalSourceCounts,
            string[] MatchingApplicationMatchingSourceCounts,
            string[] UpdatedApplications,
            string[] UpdatedApplicationSourceCounts,
            int UpdatedImageCount,
            string[] GitUris,
            bool RetriesEnabled,
            int? RetryCount,
            bool TimeoutEnabled);

        /// <summary>
        /// Each array output falls back to an empty array when the lookup returns null, so the
        /// event never carries null arrays. Scalar outputs fall back to 0 or null when they are
        /// absent.
        /// </summary>
        private ArgoCDActionOutputVariables GetOutputVariables(VariableDictionary variableSet, DeploymentAction action)
        {
            var gatewayIds = variableSet.TryGetArrayActionOutputVariable(action.Name, SpecialVariables.Action.ArgoCD.Output.GatewayIds, id => id.ToArgoCDGatewayId())?.ToArray() ?? Array.Empty<ArgoCDGatewayId>();
            var gitUris = variableSet.TryGetArrayActionOutputVariable(action.Name, SpecialVariables.Action.ArgoCD.Output.GitUris, uri => uri)?.ToArray() ?? Array.Empty<string>() ;
            var matchingApps = variableSet.TryGetArrayActionOutputVariable(action.Name, SpecialVariables.Action.ArgoCD.Output.MatchingApplications, x => x)?.ToArray() ?? Array.Empty<string>() ;
            var matchingAppsTotalSourceCounts = variableSet.TryGetArrayActionOutputVariable(action.Name, SpecialVariables.Action.ArgoCD.Output.MatchingApplicationTotalSourceCounts, x => x) ?? Array.Empty<string>() ;
            var matchingAppsMatchingSourceCounts = variableSet.TryGetArrayActionOutputVariable(action.Name, SpecialVariables.Action.ArgoCD.Output.MatchingApplicationMatchingSourceCounts, x => x) ?? Array.Empty<string>() ;
            var updatedApps = variableSet.TryGetArrayActionOutputVariable(action.Name, SpecialVariables.Action.ArgoCD.Output.UpdatedApplications, x => x)?.ToArray() ?? Array.Empty<string>() ;
            var updatedAppSourceCounts = variableSet.TryGetArrayActionOutputVariable(action.Name, SpecialVariables.Action.ArgoCD.Output.UpdatedApplicationSourceCounts, x => x) ?? Array.Empty<string>() ;
            
            var updatedImagesCount = variableSet.TryGetActionOutputVariableOrDefault(action.Name, SpecialVariables.Action.ArgoCD.Output.UpdatedImages, 0);
            // Retries count as enabled only when the configured maximum is above zero; for
            // example, a maximum of 3 gives true, while 0 or an unset value gives false.
            var retriesEnabled = variableSet.TryGetActionOutputVariableOrDefault(action.Name, SpecialVariables.Action.AutoRetry.MaximumCount, 0) > 0;
            // Nullable so an absent current count stays null instead of being reported as zero
            // attempts.
            var retryAttempts = variableSet.TryGetActionOutputVariableOrDefault<int?>(action.Name, SpecialVariables.Action.AutoRetry.CurrentCount, null);
            // A timeout counts as enabled only when its minutes value is above zero.
            var timeOutEnabled = variableSet.TryGetActionOutputVariableOrDefault(action.Name, SpecialVariables.Action.ExecutionTimeout.Minutes, 0) > 0;

            return new ArgoCDActionOutputVariables(
                gatewayIds,
                matchingApps,
                matchingAppsTotalSourceCounts,
                matchingAppsMatchingSourceCounts,
                updatedApps,
                updatedAppSourceCounts,
                updatedImagesCount,
                gitUris,
                retriesEnabled,
                retryAttempts,
                timeOutEnabled
                );
        }
        
        /// <summary>
        /// Returns null when the server task is not found. Otherwise it fetches the task's logs
        /// with details included, flattens the nested child log entries into one array, and finds
        /// the status recorded for this step and action.
        /// </summary>
        private async Task<ActivityStatus?> GetActivityStatus(IExecution deployment, DeploymentStep step, DeploymentAction action, CancellationToken cancellationToken)
        {
            var deploymentTask = await dataSource.ServerTaskStore.GetOrNullAsync(deployment.TaskId, cancellationToken);
            return deploymentTask != null 
                ? serverLogLookup.GetLogs(deploymentTask.GetCorrelationId(), deploymentTask.State, new ActivityLogOptions {IncludeDetails = true}).ToArray()
                    .GetAllChildrenLogsRecursively().ToArray()
                    .FindStepStatus(step, action) 
                : null;
            
        }

        /// <summary>
        /// Resolves step to the first resolved step of the release's deployment process whose
        /// actions contain this action. A missing release gives a null snapshot and step, and a
        /// missing process keeps the release but gives a null step. The release id is returned in
        /// every case.
        /// </summary>
        private async Task<(string releaseId, ISnapshot? snapshot, DeploymentStep? step)> GetSnapshotFromDeployment(Deployment deployment, DeploymentAction action, CancellationToken cancellationToken)
        {
            var releaseId = deployment.ReleaseId;
            var release = await dataSource.ReleaseStore.GetOrNullAsync(releaseId, cancellationToken);
            if(release == null) return (releaseId.Value, null, null);

            var deploymentProcess = await dataSource.DeploymentProcessStore.GetOrNullAsync(release.ProjectDeploymentProcessSnapshotId, cancellationToken);
            if(deploymentProcess == null) return (releaseId.Value, release, null);

            var step = deploymentProcess
                .GetResolvedSteps()
                .Where(s => s.Actions.Contains(action))
                .FirstOrDefault();

            return (releaseId.Value, release, step);
        }

        /// <summary>
        /// Mirrors the deployment lookup for runbook runs. The runbook snapshot id stands in for
        /// the release id, and the step is searched in the snapshot's frozen runbook process.
        /// </summary>
        private async Task<(string releaseId, ISnapshot? snapshot, DeploymentStep? step)> GetSnapshotFromRunbookRun(RunbookRun runbookRun, DeploymentAction action, CancellationToken cancellationToken)
        {
            var releaseId = runbookRun.RunbookSnapshotId;
            var release = await dataSource.RunbookSnapshotStore.GetOrNullAsync(releaseId, cancellationToken);
            if(release == null) return (releaseId, null, null);

            var deploymentProcess = await dataSource.RunbookProcessStore.GetOrNullAsync(release.FrozenRunbookProcessId, cancellationToken);
            if(deploymentProcess == null) return (releaseId, release, null);

            var step = deploymentProcess
                .GetResolvedSteps()
                .Where(s => s.Actions.Contains(action))
                .FirstOrDefault();

            return (releaseId, release, step);
        }
    }
}
