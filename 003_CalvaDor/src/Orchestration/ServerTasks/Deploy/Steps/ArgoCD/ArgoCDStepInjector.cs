/*
 * Adds follow-up steps after a single Argo CD trigger action in a deployment process. Up to three
 * actions are planned, in a fixed order: wait for pull requests to be merged, trigger Argo CD
 * syncs, then wait for the applications to become healthy. Each one is gated by its own feature
 * toggle and by the trigger action's properties or the target environment. Each planned action is
 * wrapped in its own step, numbered after the original step, and the steps run one after another
 * whatever the earlier outcome.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Features.Kubernetes.ArgoCD.Execution;
using CalvaDor.ExecutionsV2.Model.ExecutionEnvironments;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionInjection;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Variables.Special;


namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD
{
    /// <summary>
    /// All planning logic lives in this base class. Subclasses only supply ActionType.
    /// </summary>
    public abstract class ArgoCDStepInjector : IStepInjector
    {
        /// <summary>
        /// Each subclass returns a constant from ArgoCDActionNames. The logic in this class never
        /// reads it.
        /// </summary>
        public abstract string ActionType { get; }

        /// <summary>
        /// Each toggle gates one injected action. IsEnabled is awaited on every GetInjectedSteps
        /// call, so a toggle change takes effect at the next planning.
        /// </summary>
        private readonly WaitForArgoCDPullRequestsFeatureToggle waitForArgoCDPullRequestsFeatureToggle;
        private readonly VerifyArgoCDApplicationHealthFeatureToggle verifyArgoCDApplicationHealthFeatureToggle;
        private readonly ArgoCDSyncFeatureToggle argoCDSyncFeatureToggle;

        protected ArgoCDStepInjector(
            WaitForArgoCDPullRequestsFeatureToggle waitForArgoCDPullRequestsFeatureToggle, 
            VerifyArgoCDApplicationHealthFeatureToggle verifyArgoCDApplicationHealthFeatureToggle,
            ArgoCDSyncFeatureToggle argoCDSyncFeatureToggle)
        {
            this.waitForArgoCDPullRequestsFeatureToggle = waitForArgoCDPullRequestsFeatureToggle;
            this.verifyArgoCDApplicationHealthFeatureToggle = verifyArgoCDApplicationHealthFeatureToggle;
            this.argoCDSyncFeatureToggle = argoCDSyncFeatureToggle;
        }

        public async Task<PlannedStep[]> GetInjectedSteps(
            ExecutionStep step, 
            ExecutionEnvironment environment,
            CancellationToken cancellationToken,
            Func<string, CorrelationId> getStepCorrelationId)
        {
            // Single throws unless the step has exactly one action. That action's properties and
            // name drive everything injected below.
            var triggerAction = step.Actions.Single();

            // The three awaits run one after another, and their order here sets the run order. For
            // example, with all toggles on, method "ArgoCDApplicationHealthy" and a sync due, the
            // order is pull-request wait, sync, health wait.
            var injectedActions =
                (await GetVerifyPullRequestsMergedAction(triggerAction, cancellationToken))
                .Concat(await GetForceSyncAction(triggerAction, environment, cancellationToken))
                .Concat(await GetVerifyArgoCDApplicationHealthyAction(triggerAction, cancellationToken))
                .ToArray();

            // The position i counts within the final array, so skipped actions leave no gaps. For
            // step Id "abc" and StepNumber 2, if only the pull-request wait and the health wait
            // remain, the ids are "abc.1" and "abc.2" and the names start "Step 2.1:" and "Step
            // 2.2:".
            return injectedActions
                .Select((injectedAction, i) =>
                {
                    var displayName = $"Step {step.StepNumber}.{i + 1}: {injectedAction.Name}";
                    // The correlation id is requested through the callback with the display name,
                    // and only when the delegate is invoked.
                    return new PlannedStep(() => getStepCorrelationId(displayName))
                    {
                        StepId = step.Id + "." + (i + 1),
                        Name = displayName,
                        Condition = ExecutionStepCondition.Always,
                        StartTrigger = ExecutionStepStartTrigger.StartAfterPrevious,
                        Actions = {injectedAction},
                    };
                }).ToArray();
        }

        private async Task<PlannedAction[]> GetVerifyPullRequestsMergedAction(ExecutionAction action, CancellationToken cancellationToken)
        {
            if (!await waitForArgoCDPullRequestsFeatureToggle.IsEnabled(cancellationToken)) return [];
            
            // If the verification-method property is absent, no wait is injected.
            if (!action.Properties.TryGetValue(SpecialVariables.Action.ArgoCD.StepVerification.Method, out var method)) return [];
            
            // The "ArgoCDApplicationHealthy" method also injects this wait, so a health check is
            // always preceded by the pull-request wait when that toggle is on.
            if (method.Value is "PullRequestMerged" or "ArgoCDApplicationHealthy")
            {
                return
                [
                    new PlannedAction
                    {
                        ActionId = "VerifyArgoCDPullRequestsMerged-" + action.Id,
                        Name = GetActionName("Waiting for pull requests to be merged", action),
                        ActionType = "Octopus.WaitForArgoCDPullRequestsMerged",
                        Version = null,
                        IsPackageStep = action.IsPackageAction,
                        IsRequired = action.IsRequired,
                        Condition = ExecutionActionCondition.Always,
                        IsFromStepPackage = action.IsFromStepPackage,
                        ProcessTemplateConsumingActionName = action.ProcessTemplateConsumingActionName
                    }
                ];
            }

            return [];
        }

        private async Task<PlannedAction[]> GetForceSyncAction(ExecutionAction action, ExecutionEnvironment environment, CancellationToken cancellationToken)
        {
            if (!await argoCDSyncFeatureToggle.IsEnabled(cancellationToken)) return [];
            
            // Whether a sync is injected depends only on the evaluation built from the action's
            // properties, checked against the environment id and its parent environment id.
            var argoCDEnvironmentEvaluation = ArgoCDEnvironmentEvaluation.From(action.Properties);

            if (!argoCDEnvironmentEvaluation.ShouldTriggerSync(environment.Id, environment.ParentEnvironmentId))
            {
                return [];
            }
            
            return
            [
                new PlannedAction
                {
                    ActionId = "TriggerArgoCDSync-" + action.Id,
                    Name = GetActionName("Triggering Argo CD application syncs", action),
                    ActionType = TriggerArgoCDSyncActionDefinition.ActionType,
                    Version = null,
                    IsPackageStep = false,
                    IsRequired = action.IsRequired,
                    Condition = ExecutionActionCondition.Always,
                    IsFromStepPackage = action.IsFromStepPackage,
                    ProcessTemplateConsumingActionName = action.ProcessTemplateConsumingActionName
                }
            ];
        }

        private async Task<PlannedAction[]> GetVerifyArgoCDApplicationHealthyAction(ExecutionAction action, CancellationToken cancellationToken)
        {
            if (!await verifyArgoCDApplicationHealthFeatureToggle.IsEnabled(cancellationToken)) return [];


            // Only the "ArgoCDApplicationHealthy" method injects the health wait.
            // "PullRequestMerged" alone stops after the pull-request wait.
            if (action.Properties.TryGetValue(SpecialVariables.Action.ArgoCD.StepVerification.Method, out var method)
                && method.Value == "ArgoCDApplicationHealthy")
            {
                return [
                    new PlannedAction
                    {
                        ActionId = "VerifyArgoCDApplicationHealthy-" + action.Id,
                        Name = GetActionName("Waiting for Argo CD applications to become healthy", action),
                        ActionType = VerifyArgoCDApplicationHealthyDefinition.ActionType,
                        Version = null,
                        IsPackageStep = action.IsPackageAction,
                        IsRequired = action.IsRequired,
                        Condition = ExecutionActionCondition.Always,
                        IsFromStepPackage = action.IsFromStepPackage,
                        ProcessTemplateConsumingActionName = action.ProcessTemplateConsumingActionName
                    }
                ];
            }

            return [];
        }

        /// <summary>
        /// Appends the quoted trigger action name. For example, "Triggering Argo CD application
        /// syncs" and action "Deploy" give "Triggering Argo CD application syncs for 'Deploy'".
        /// </summary>
        private static string GetActionName(string injectedActionName, ExecutionAction triggeringAction)
        {
            return injectedActionName + " for " + "'" + triggeringAction.Name + "'";
        }
    }
}
