/*
 * Turns a completed or failed deployment into analytics events, one per execution of each enabled
 * action that left evidence in the task's activity log. Build loads the deployment, its process,
 * its manifest variable set and its server task, and returns an empty list if any of these is
 * missing. It then flattens the log tree and matches every step-action pair against it. For each
 * matching action, execution records from the manifest variables are resolved to targets and
 * workers. Each event is filled from action properties, retry variables, a filtered container name
 * and a name resolved through step packages and templates, then passed through every enhancer
 * before it is collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Aws.UploadS3;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.Enhancers;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.ExtensionMethods;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.StepPackages;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;
using Octopus.Variables.Special;
using Newtonsoft.Json;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.ServerTasks;
using Octostache;
using Octopus.Variables;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders
{
    public class StepDeploymentEventsBuilder : IBuildAnalyticsEvents<DeploymentEvent, StepDeploymentEvent>
    {
        readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
        readonly IDocumentStore<Deployment, DeploymentId> deploymentStore;
        readonly IDocumentStore<ServerTask, string> serverTaskStore;
        readonly IDocumentStore<ActionTemplate, string> actionTemplateStore;
        readonly IDocumentStore<CommunityActionTemplate, string> communityTemplateStore;
        readonly IReadOnlyDocumentStore<Project, string> projectStore;
        readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleStore;
        readonly IReadOnlyDocumentStore<DeploymentTarget, string> targetStore;
        readonly IReadOnlyDocumentStore<Worker, string> workerStore;
        readonly IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
        readonly IServerLogLookup serverLogLookup;
        /// <summary>
        /// Every enhancer in this collection is applied to every event, in the order the collection
        /// yields them.
        /// </summary>
        readonly IEnumerable<IEnhanceStepDeploymentEvent> eventEnhancers;
        readonly IStepPackageActionHandlerRegistry actionHandlerRegistry;
        readonly IClock clock;

        public StepDeploymentEventsBuilder(
            IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
            IDocumentStore<Deployment, DeploymentId> deploymentStore,
            IDocumentStore<ActionTemplate, string> actionTemplateStore,
            IDocumentStore<CommunityActionTemplate, string> communityTemplateStore,
            IReadOnlyDocumentStore<Project, string> projectStore,
            IReadOnlyDocumentStore<Lifecycle, string> lifecycleStore,
            IReadOnlyDocumentStore<DeploymentTarget, string> targetStore,
            IReadOnlyDocumentStore<Worker, string> workerStore,
            IServerLogLookup serverLogLookup,
            IDocumentStore<ServerTask, string> serverTaskStore,
            IEnumerable<IEnhanceStepDeploymentEvent> eventEnhancers,
            IStepPackageActionHandlerRegistry actionHandlerRegistry,
            IClock clock, IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore)
        {
            this.deploymentProcessStore = deploymentProcessStore;
            this.deploymentStore = deploymentStore;
            this.serverTaskStore = serverTaskStore;
            this.actionTemplateStore = actionTemplateStore;
            this.communityTemplateStore = communityTemplateStore;
            this.projectStore = projectStore;
            this.lifecycleStore = lifecycleStore;
            this.targetStore = targetStore;
            this.workerStore = workerStore;
            this.variableSetDocumentStore = variableSetDocumentStore;
            this.serverLogLookup = serverLogLookup;
            this.eventEnhancers = eventEnhancers;
            this.actionHandlerRegistry = actionHandlerRegistry;
            this.clock = clock;
        }

        public async Task<IReadOnlyList<StepDeploymentEvent>> Build(DeploymentEvent deploymentEvent, CancellationToken cancellationToken)
        {
            // Only completed or failed deployments produce step events. Any other event type
            // returns an empty list before any store is read.
            if (deploymentEvent.EventType != DeploymentEventType.DeploymentCompleted
                && deploymentEvent.EventType != DeploymentEventType.DeploymentFailed)
            {
                return Array.Empty<StepDeploymentEvent>();
            }

            var deployment = await deploymentStore.GetOrNullAsync(deploymentEvent.DeploymentId, cancellationToken);
            if (deployment == null) return Array.Empty<StepDeploymentEvent>();

            var deploymentProcess = await deploymentProcessStore.GetOrNullAsync(new DeploymentProcessDatabaseId(deployment.DeploymentProcessId), cancellationToken);
            if (deploymentProcess == null) return Array.Empty<StepDeploymentEvent>();

            // Computed once per deployment and copied into every event built below.
            var isLastPhase = await deployment.IsLastPhase(projectStore, lifecycleStore, cancellationToken);

            // Flatten the steps down into an enumerable of step-actions pairs, while stripping out the disabled ones
            var deploymentActions = deploymentProcess
                .GetResolvedSteps()
                .SelectMany(step => step.Actions.Where(z => z.Enabled).Select(action => new { step, action }));

            // A missing manifest variable set id throws, while the other missing lookups return an
            // empty list. This check runs only after the process and phase lookups have already
            // been made.
            if (deployment.ManifestVariableSetId == null)
                throw new Core.Model.Exceptions.EntityNotFoundException("Deployment manifest variable set id");

            var manifestVariableSet = await variableSetDocumentStore.GetOrNullAsync(new VariableSetDatabaseId(deployment.ManifestVariableSetId), cancellationToken);
            if (manifestVariableSet == null) return Array.Empty<StepDeploymentEvent>();

            // Converted to a variable dictionary so that execution records and retry counts can be
            // read by variable name.
            var variableSet = manifestVariableSet.Variables.ToDictionary();

            var deploymentTask = await serverTaskStore.GetOrNullAsync(deployment.TaskId, cancellationToken);
            if (deploymentTask == null) return Array.Empty<StepDeploymentEvent>();

            // Details are requested so the nested child nodes are present. The root nodes are then
            // dropped and only their descendants are searched.
            var allLogs = serverLogLookup.GetLogs(deploymentTask.GetCorrelationId(), deploymentTask.State, new ActivityLogOptions { IncludeDetails = true }).ToArray();
            var logs = allLogs.GetAllChildrenLogsRecursively().ToArray();

            var stepDeploymentEvents = new List<StepDeploymentEvent>();

            // for each step-action, see if we can find log evidence that it was executed
            foreach (var da in deploymentActions)
            {
                // A null status means no log node name contained the action or the step name. The
                // action is then treated as not run and produces no events.
                var status = logs.FindStepStatus(da.step, da.action);

                // If we have evidence it ran, log that step-action
                if (status != null)
                {
                    // One event is built per execution record, so an action run on three targets
                    // yields three events. An action that has a status but no execution records
                    // yields none.
                    var executionInformations = variableSet.GetExecutionInfo(da.action.Name);
                    var retryCountEnabled = GetRetryCountEnabled(da.action.Properties);
                    var scriptSource = da.action.GetScriptSource();
                    // Counts only packages whose Purpose property is exactly DockerImageReference.
                    // ContainsKey is checked before the indexer reads the value.
                    var referencedContainerImagesCount = da.action.Packages.Count(p =>
                        p.Properties.ContainsKey("Purpose") && p.Properties["Purpose"] == "DockerImageReference");

                    // Both lookups are built once per action from all its execution records:
                    // targets by name within the deployment's space, workers by id. The inner loop
                    // then reads dictionaries instead of querying the stores.
                    var targetLookup = targetStore.ForSpace(deployment.SpaceId).GenerateLookupByName(executionInformations);
                    var workerLookup = workerStore.GenerateLookupById(executionInformations);

                    foreach (var executionInfo in executionInformations)
                    {
                        MachineInfo? target = null;
                        // An empty target name leaves target null. A name missing from the lookup
                        // also leaves it null, because TryGetValue sets the out value to default
                        // on failure. The same applies to workers.
                        if (!string.IsNullOrEmpty(executionInfo.TargetName))
                        {
                            targetLookup.TryGetValue(executionInfo.TargetName, out target);
                        }

                        MachineInfo? worker = null;
                        if (!string.IsNullOrEmpty(executionInfo.WorkerId))
                        {
                            workerLookup.TryGetValue(executionInfo.WorkerId, out worker);
                        }

                        var executionProperties = executionInfo.GetTelemetryProperties(target, worker);
                        // Uses the target name from the telemetry properties, which may be null
                        // when no target was involved.
                        var retryCount = GetRetryCount(variableSet, da.action.Name, executionProperties.TargetName);
                        // Resolved inside the inner loop, so the template lookups are repeated for
                        // each execution record of the same action.
                        var deploymentActionName = await GetDeploymentActionName(da.action, cancellationToken);

                        // Status, container name, worker pool flag and timeout flag are the same
                        // for every event of one action. Location, target, worker and retry count
                        // vary per execution record.
                        var analyticsEvent = new StepDeploymentEvent(
                            deployment.DeployedById.ToUserId(),
                            deployment.ProjectId,
                            da.step.Id,
                            deploymentActionName,
                            status.Value,
                            da.action.HasWorkerPoolSet,
                            GetSafeContainerName(da.action.Container.Image),
                            clock.GetUtcTime(),
                            da.action.Id,
                            da.action.ActionType,
                            retryCountEnabled,
                            executionProperties.Location,
                            executionProperties.TargetId,
                            executionProperties.TargetType,
                            executionProperties.TargetName,
                            executionProperties.WorkerId,
                            executionProperties.WorkerType,
                            retryCount,
                            scriptSource,
                            referencedContainerImagesCount,
                            isLastPhase,
                            GetTimeoutEnabled(da.action.Properties));

                        // Enhancers are awaited one after another on this event before it is added
                        // to the result.
                        foreach (var eventEnhancer in eventEnhancers)
                        {
                            await eventEnhancer.Enhance(deployment, analyticsEvent, da.action, cancellationToken);
                        }

                        stepDeploymentEvents.Add(analyticsEvent);
                    }
                }
            }

            return stepDeploymentEvents;
        }

        /// <summary>
        /// Prefers the output variable indexed by this action and target, and falls back to the
        /// action-wide output variable. Returns the raw string, or null when neither variable is
        /// set.
        /// </summary>
        static string? GetRetryCount(VariableDictionary variableSet, string actionName, string? deploymentTargetName)
        {
            var retryCountByDeploymentTarget = variableSet.Get(SpecialVariables.GetMachineIndexedActionOutputVariableName(actionName, deploymentTargetName, SpecialVariables.Action.AutoRetry.CurrentCount));

            if (retryCountByDeploymentTarget != null)
            {
                return retryCountByDeploymentTarget;
            }

            return variableSet.Get(SpecialVariables.GetIndexedActionOutputVariable(actionName, SpecialVariables.Action.AutoRetry.CurrentCount));
        }

        /// <summary>
        /// True only when the maximum retry count property parses as an integer above zero. A
        /// missing property, a property without a value, a non-numeric value or 0 all count as
        /// disabled.
        /// </summary>
        bool GetRetryCountEnabled(PropertiesDictionary actionProperties)
            => NumericPropertyMatches(actionProperties, SpecialVariables.Action.AutoRetry.MaximumCount, i => i > 0);

        bool GetTimeoutEnabled(PropertiesDictionary actionProperties)
            => NumericPropertyMatches(actionProperties, SpecialVariables.Action.ExecutionTimeout.Minutes, i => i > 0);

        /// <summary>
        /// The checks short-circuit in order, so the indexer and the parse run only for a present
        /// property that has a value. For example, 5 passes i &gt; 0, while 0, -1 and abc do not.
        /// </summary>
        static bool NumericPropertyMatches(PropertiesDictionary actionProperties, string propertyName, Func<int, bool> predicate)
            => actionProperties.ContainsKey(propertyName)
                && actionProperties[propertyName].HasValue
                && int.TryParse(actionProperties[propertyName].Value, out var i)
                && predicate(i);

        /// <summary>
        /// Returns the image unchanged only when its first path segment, compared
        /// case-insensitively, is one of the two allowed organisation names. A different
        /// organisation such as myorg/app returns Custom Image. An empty name or a name without a
        /// slash, such as app, returns an empty string.
        /// </summary>
        string GetSafeContainerName(string? containerImage)
        {
            if (containerImage.IsNullOrEmpty()) return string.Empty;

            // A count of 2 splits only at the first slash, so a/b/c gives [a, b/c], and only a is
            // checked as the organisation.
            var imageParts = containerImage.Split(separator: '/', count: 2);

            if (imageParts.Length != 2) return string.Empty;

            var safeOrganization = imageParts[0].ToLowerInvariant();

            if (safeOrganization == "octopusdeploy" || safeOrganization == "octopuslabs") return containerImage;

            return "Custom Image";
        }

        /// <summary>
        /// Starts from the action type and replaces it with the step package name when a handler
        /// with the same id and version is registered. If a template id is set and that template
        /// exists, the name becomes the template's action type. For a template based on a community
        /// template, it becomes the community template's external id formatted with D.
        /// </summary>
        async Task<string> GetDeploymentActionName(DeploymentAction deploymentAction, CancellationToken cancellationToken)
        {
            var actionName = deploymentAction.ActionType;
            var stepPackageId = deploymentAction.StepPackageId;
            if (!stepPackageId.IsNullOrEmpty())
            {
                var stepPackage = actionHandlerRegistry.ActionHandlers.FirstOrDefault(a => a.Id == stepPackageId && a.Version == deploymentAction.StepPackageVersion);
                // If no registered handler matches both id and version, the action type is kept.
                actionName = stepPackage?.Name ?? actionName;
            }

            var actionTemplateId = deploymentAction.GetActionTemplateId();

            if (actionTemplateId.IsNullOrEmpty())
            {
                // No ID found, return the deployment action
                return actionName;
            }

            // We have an ID, might be a step template
            var actionTemplate = await actionTemplateStore.GetOrNullAsync(actionTemplateId, cancellationToken);

            if (actionTemplate == null)
            {
                // We don't know what this is, return the deploymentAction
                return actionName;
            }

            if (!actionTemplate.IsBasedOnCommunityTemplate())
            {
                // We have a action template, log that. (Trusting the EventEnhancers to extract the necessary information)
                actionName = actionTemplate.ActionType;
            }
            else
            {
                // If the community template is missing, the name stays as the action type or step
                // package name chosen earlier, not the template's action type.
                var communityActionTemplate = await communityTemplateStore.GetOrNullAsync(actionTemplate.CommunityActionTemplateId, cancellationToken);

                if (communityActionTemplate != null)
                {
                    actionName = communityActionTemplate.ExternalId.ToString("D");
                }
            }

            return actionName;
        }
    }
}
