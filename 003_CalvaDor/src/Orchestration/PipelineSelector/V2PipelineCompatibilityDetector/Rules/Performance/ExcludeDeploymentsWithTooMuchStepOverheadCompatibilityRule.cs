/*
 * Decides whether a deployment or runbook run should be kept off the V2 pipeline because the extra
 * overhead per action would lengthen it too much compared with its last successful similar run.
 * The instance entry point checks the task kind, a toggle, the project, a previous successful
 * similar task and its stored record, that record's pipeline and the current process. Whenever one
 * of these checks stops it, it returns no incompatibility. Only after all of them pass does it
 * hand the previous task, its target list, the process, the threshold and an enriched logger to
 * the static DetectIncompatibilities. That method uses EstimateProcessSize to count actions and
 * compares 5 seconds per counted action against the previous run's wall-clock duration.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts;
using Octopus.Core.Diagnostics;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Properties;
using Octopus.Core.Resources;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.ExecutionLocationRules;
using Serilog;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Performance
{
    public class ExcludeDeploymentsWithTooMuchStepOverheadCompatibilityRule : IV2PipelineCompatibilityRule
    {
        /// <summary>
        /// Names the environment variable read by AllowablePercentageIncrease; when it yields an
        /// integer, that value replaces the default threshold of 25 percent.
        /// </summary>
        private const string AllowablePercentageIncreaseEnvVar =
            "OCTOPUS__Feature__ExcludeDeploymentsWithTooMuchStepOverheadCompatibilityRule_PercentageIncreaseThreshold";
        /// <summary>
        /// Seconds of overhead assumed for each counted action; it is multiplied by
        /// TotalActionsWithOverheadCount to get the estimated extra time, so 9 counted actions give
        /// 45 seconds.
        /// </summary>
        private static readonly int EstimatedOverheadPerAction = 5;

        /// <summary>
        /// Supplies both the most recent successful similar task, with its deployed-to machine ids,
        /// and the current task's process.
        /// </summary>
        private readonly ICompatibilityDetectorServerTaskDataProvider
            compatibilityDetectorServerTaskDataProvider;

        /// <summary>
        /// Loads the full record of the previous task so its pipeline and its start and completion
        /// times can be read.
        /// </summary>
        private readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore;
        private readonly ILogger logger;

        /// <summary>
        /// When IsEnabled returns true, the entry point returns no incompatibilities before any
        /// lookups, so enabling it switches this rule off.
        /// </summary>
        private readonly EepsRuleDisableExcludeDeploymentsWithTooMuchStepOverheadCompatibilityRuleFeatureToggle
            eepsRuleDisableExcludeDeploymentsWithTooMuchStepOverheadCompatibilityRuleFeatureToggle;

        public ExcludeDeploymentsWithTooMuchStepOverheadCompatibilityRule(
            ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
            IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore,
            EepsRuleDisableExcludeDeploymentsWithTooMuchStepOverheadCompatibilityRuleFeatureToggle eepsRuleDisableExcludeDeploymentsWithTooMuchStepOverheadCompatibilityRuleFeatureToggle,
            ILogger logger)
        {
            this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.logger = logger;

            this.eepsRuleDisableExcludeDeploymentsWithTooMuchStepOverheadCompatibilityRuleFeatureToggle =
                eepsRuleDisableExcludeDeploymentsWithTooMuchStepOverheadCompatibilityRuleFeatureToggle;
        }

        /// <summary>
        /// Every early return yields NoIncompatibilitiesFound, so missing data never blocks the V2
        /// pipeline; the cheap checks on task kind, toggle and project run before the data-provider
        /// and document-store calls.
        /// </summary>
        public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(
            ServerTask serverTask,
            CancellationToken cancellationToken)
        {
            if (!serverTask.IsDeployment() && !serverTask.IsRunbookRun())
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

            if (await eepsRuleDisableExcludeDeploymentsWithTooMuchStepOverheadCompatibilityRuleFeatureToggle
                    .IsEnabled(cancellationToken))
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

            if (serverTask.ProjectId == null)
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

            // Work out how large the process is
            var (deployedToMachineIdsForMostRecentExecutionForProject, taskId) =
                await compatibilityDetectorServerTaskDataProvider.DeployedToMachineIdsOfMostRecentSuccessfulSimilarTask(
                    serverTask,
                    cancellationToken);
            // A null task id means no earlier successful similar task was found, so there is no
            // measured duration to compare against.
            var mostRecentTaskFinishedInSuccess = taskId != null;
            if (!mostRecentTaskFinishedInSuccess) return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

            // get the most recent execution task for the project
            var mostRecentExecutionServerTaskForProject =
                await serverTaskDocumentStore.GetOrNullAsync(taskId!.Value, cancellationToken);
            // The store may return nothing for the id; without the record there are no times to
            // measure, so the rule passes.
            if (mostRecentExecutionServerTaskForProject == null)
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

            // If the previous execution used the Execution Pipeline, we can safely use it again as we're able to
            // see how the execution performed, and don't have to estimate.
            // We only need to check this if we're able to find the previous execution as GUIDs are unique, and this forces the exec V2 pipeline
            // if they're re-running a manually run execution.
            var wasUsingV2PipelineToDeployPreviously =
                mostRecentExecutionServerTaskForProject.ExecutionPipeline == ExecutionPipeline.V2Resilient;
            if (wasUsingV2PipelineToDeployPreviously)
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

            // If the server task has no process then we shouldn't exclude as there's nothing to test anyway
            // NOTE: we do this here because the DeployedToMachineIdsOfMostRecentSuccessfulSimilarTask will fail its
            //       request if the defect project is deleted, we will need to move this to be more into the function
            //       if we adjust this logic to remove DeployedToMachineIdsOfMostRecentSuccessfulSimilarTask being as
            //       dependant on the defected project
            var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
            if (process == null)
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

            // The logger is enriched with the current task's details and tagged with RuleName, so
            // the threshold log written inside DetectIncompatibilities can be traced back to this
            // rule and task.
            var compatibilityRuleResult = DetectIncompatibilities(mostRecentExecutionServerTaskForProject, deployedToMachineIdsForMostRecentExecutionForProject, process, AllowablePercentageIncrease(),
                logger.EnrichLoggerWithServerTaskDetailsForCompatibilityDetector(serverTask)
                    .ForContext("ExecV2CompatabilityRule", RuleName()));
            return compatibilityRuleResult;
        }

        /// <summary>
        /// Detect incompatibilities
        /// </summary>
        /// <returns>result indicating if this rule has incompatibilities - incompatibilities found means it can't run on v2</returns>
        public static V2PipelineCompatibilityRuleResult DetectIncompatibilities(
            ServerTask mostRecentExecutionServerTaskForProject,
            ReferenceCollection deployedToMachineIdsForMostRecentExecutionForProject,
            IProcess process,
            int allowablePercentageIncrease,
            ILogger logger)
        {
            // Without both timestamps the previous run has no duration, so nothing can be compared
            // and the rule passes.
            if (!mostRecentExecutionServerTaskForProject.StartTime.HasValue ||
                !mostRecentExecutionServerTaskForProject.CompletedTime.HasValue)
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

            var numberOfTargetsFromPreviousExecution = deployedToMachineIdsForMostRecentExecutionForProject.Count;
            // A previous run with no recorded machines is treated as one target, so per-target
            // actions still count once rather than dropping out of the estimate.
            numberOfTargetsFromPreviousExecution = Math.Max(1, numberOfTargetsFromPreviousExecution);
            var processSize = EstimateProcessSize(process, numberOfTargetsFromPreviousExecution);

            // Wall-clock seconds of the previous run; if it is zero, the later division gives
            // infinity for any positive overhead, which is above every threshold.
            var duration =
                (mostRecentExecutionServerTaskForProject.CompletedTime.Value -
                 mostRecentExecutionServerTaskForProject.StartTime.Value).TotalSeconds;

            // Built before the early exit so that both passing and failing results carry the same
            // sizing details.
            var ruleInformation = RuleInformation.Create(EEPSSafetyNets.SafetyNetsPerformance,
                "Process has {ActionCount} actions, {MachineCount} machines, and {MaxParallelActions} potential parallel actions. {TotalActionCount} actions will add overhead, and it took {RunTimeSeconds} seconds last run",
                processSize.ActionCount, processSize.MachineCount, processSize.MaxParallelActions, processSize.TotalActionsWithOverheadCount, duration);

            // Small processes skip the percentage test; this value is the product
            // EstimateProcessSize computes from start-with-previous steps and the largest
            // per-action count, so 2 such steps times 3 targets gives 6 and goes on to the test.
            if (processSize.MaxParallelActions <= 4)
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(ruleInformation);

            // Example: 9 counted actions times 5 seconds gives 45 seconds of estimated extra time.
            var estimatedAdditionalTime =
                (double)EstimatedOverheadPerAction * processSize.TotalActionsWithOverheadCount;

            // Continuing the example, a previous duration of 120 seconds gives 45 / 120 * 100 =
            // 37.5 percent, above the default 25.
            var percentageIncrease = estimatedAdditionalTime / duration * 100;
            // The comparison is strict, so an increase exactly equal to the limit still passes.
            var aboveAllowablePercentageIncrease = percentageIncrease > allowablePercentageIncrease;

            // This is logged for every process that reaches the threshold test, whether it passes
            // or fails.
            logger
                .WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ExecutionPipelineSelectorAdditionalInformation)
                .Information(
                    "The previous run on the v1 pipeline in {PreviousServerTask} was {PreviousDuration}s, with an estimated number of actions to execute {EstimatedActionsToExecute} and each action adding an additional {EstimatedOverheadPerAction}s the v2 pipeline is estimated to take an additional {EstimatedAdditionalTime}s which will increase the duration of the execution by {PercentageIncrease}% " +
                    "Is considered above the allowable threshold?: {AboveAllowablePercentageThreshold}  " +
                    "Where the percentage increase limit is {PercentageIncreaseLimit}%",
                    mostRecentExecutionServerTaskForProject.Id, duration, processSize.TotalActionsWithOverheadCount,
                    EstimatedOverheadPerAction, estimatedAdditionalTime, percentageIncrease,
                    aboveAllowablePercentageIncrease, allowablePercentageIncrease);
            // A failing result returns the sizing details plus a reason carrying the same figures
            // as the log message.
            if (aboveAllowablePercentageIncrease)
                return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(new[] { ruleInformation },
                    IncompatibilityReason.Create(EEPSSafetyNets.SafetyNetsPerformance,
                        "The previous run on the v1 pipeline in {PreviousServerTask} was {PreviousDuration}s, with an estimated number of actions to execute {EstimatedActionsToExecute} and each action adding an additional {EstimatedOverheadPerAction}s the v2 pipeline is estimated to take an additional {EstimatedAdditionalTime}s which will increase the duration of the execution by {PercentageIncrease}% which exceeds the percentage increase limit of {PercentageIncreaseLimit}%",
                        mostRecentExecutionServerTaskForProject.Id, duration, processSize.TotalActionsWithOverheadCount,
                        EstimatedOverheadPerAction, estimatedAdditionalTime, percentageIncrease,
                        allowablePercentageIncrease));

            // At or under the limit the rule passes but still returns the sizing details.
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(ruleInformation);
        }

        // Default to 25% so that we can implement this rule and start to gather statistics before trying to tune
        // to a satisfactory threshold that reduces risk without removing the usefulness of the rule.
        static int AllowablePercentageIncrease()
        {
            // Falls back to 25 when TryGet yields null for the variable.
            return EnvironmentVariables.TryGet<int>(AllowablePercentageIncreaseEnvVar) ?? 25;
        }
        
        /// <summary>
        /// Positional record: EstimateProcessSize passes action count, largest per-action count,
        /// product of start-with-previous steps and that count, and total counted actions in that
        /// order, so MachineCount receives the largest per-action count and MaxParallelActions the
        /// product.
        /// </summary>
        record EstimatedProcessSize(int ActionCount, int MachineCount, int MaxParallelActions, int TotalActionsWithOverheadCount);

        
        /// <summary>
        /// Walks the resolved steps twice: once to count start-with-previous steps, and once to
        /// count actions, weighting each action by the number of targets when it may run on targets
        /// or on a worker per target.
        /// </summary>
        static EstimatedProcessSize EstimateProcessSize(IProcess process, int numberOfTargets)
        {
            // Counts every step after the first whose trigger is StartWithPrevious, wherever it
            // sits in the process, plus one for the first step; for steps first, StartWithPrevious
            // and normal this gives 2.
            var stepsSinceStartingStepBindingTargets =
                process.GetResolvedSteps().Skip(1)
                    .Count(s => s.StartTrigger == DeploymentStepStartTrigger.StartWithPrevious) + 1;

            var totalActionsWithOverheadCount = 0;
            var maxParallelActions = 0;
            var actionCount = 0;
            foreach (var step in process.GetResolvedSteps())
            {
                var parallelActionCount = 0;
                foreach (var action in step.Actions)
                {
                    actionCount++;
                    // If a step doesn't run on target, we need to estimate it will run on more than one target,
                    // as there will be a worker executing it on behalf of each target
                    var actionCountForStep = RunsOnTargetV2PipelineRuleInformation.ActionMightRunOnTarget(action) || RunsOnAWorkerOnBehalfOfEachDeploymentTarget(step, action) ? numberOfTargets : 1;
                    // The count chosen above reduces to this: if the action might run on a target
                    // or its step has a target-roles property, it counts once per target,
                    // otherwise once.
                    parallelActionCount += actionCountForStep;
                    // Tracks the largest count of a single action, not the per-step sum.
                    maxParallelActions = Math.Max(maxParallelActions, actionCountForStep);
                }

                // Weighted actions are summed across all steps, so three target-bound steps with
                // one action each on 3 targets give 9.
                totalActionsWithOverheadCount += parallelActionCount;
            }

            // Multiplies the start-with-previous step count by the largest single-action count, so
            // 2 steps and 3 targets give 6.
            var maxPotentialParallelActions = stepsSinceStartingStepBindingTargets * maxParallelActions;

            return new(actionCount, maxParallelActions, maxPotentialParallelActions, totalActionsWithOverheadCount);
        }

        /// <summary>
        /// True only for an action not already counted as possibly running on a target whose step
        /// declares target roles; the key is matched exactly and only its presence is checked, not
        /// its value.
        /// </summary>
        static bool RunsOnAWorkerOnBehalfOfEachDeploymentTarget(DeploymentStep steps, DeploymentAction action)
        {
            {
                return
                    !RunsOnTargetV2PipelineRuleInformation.ActionMightRunOnTarget(action) &&
                    steps.Properties
                        .ContainsKey(
                            "Octopus.Action.TargetRoles"); // N.B. We don't check for target tags because they might not be evaluated.
            }
        }

        /// <summary>
        /// The returned class name is used as the log context value in the entry point.
        /// </summary>
        public string RuleName()
        {
            return nameof(ExcludeDeploymentsWithTooMuchStepOverheadCompatibilityRule);
        }
    }
}
