using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Orchestration.ServerTasks.Deploy.ActionDispatch;
using static Octopus.Core.Resources.DeploymentStepProperties;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessages;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers
{
    /// <summary>
    ///  Most action command service messages correspond to actions in the manifest.
    /// E.g when running a step to create an AWS lambda function, if everything goes well,
    ///  we expect to see a 'create-lambda' service message.
    ///  These messages can have entries in the machine index for multiple machines - there is only one command in the
    ///  function, and that function is used to create multiple machine entries in the index.
    ///  In that case, we want to run the health check related to the 'create-lambda' action
    ///  for each target.
    /// This differs from service messages such as 'updateVariables' which are produced from a script step,
    ///   and may not have any target instances to act on - they are produced from a single instance of the script
    ///   running in a step.
    /// </summary>
    public class ActionCommandServiceMessageProcessor : IActionCommandServiceMessageProcessor
    {
        readonly IActionCommandServiceMessageOrchestratorProvider actionCommandServiceMessageOrchestratorProvider;
        readonly HealthCheckerForNewDynamicInfrastructure healthCheckerForNewDynamicInfrastructure;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public ActionCommandServiceMessageProcessor(
            IActionCommandServiceMessageOrchestratorProvider actionCommandServiceMessageOrchestratorProvider,
            HealthCheckerForNewDynamicInfrastructure healthCheckerForNewDynamicInfrastructure,
            IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.actionCommandServiceMessageOrchestratorProvider = actionCommandServiceMessageOrchestratorProvider;
            this.healthCheckerForNewDynamicInfrastructure = healthCheckerForNewDynamicInfrastructure;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        /// <summary>
        /// Processes every script output action and returns one combined result. The manifest
        /// variable set id may be null, in which case the recorded manifest of targets is not
        /// updated.
        /// </summary>
        public async Task<ScriptOutputActionProcessResult> Process(
            IReadOnlyList<ScriptOutputAction> outputActions,
            VariableCollection targetManifestVariables,
            UserId executionUserId,
            DeploymentConnectivityPolicy executionConnectivityPolicy,
            string manifestVariableSetId,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            var scriptActionProcessResult = new ScriptOutputActionProcessResult();

            // Actions run one at a time in the order given, each awaited before the next, and each
            // result is added to the combined result in that order. An empty list gives an empty
            // result.
            foreach (var action in outputActions)
                scriptActionProcessResult.Add(await Execute(
                                                  action,
                                                  targetManifestVariables,
                                                  executionUserId,
                                                  executionConnectivityPolicy,
                                                  manifestVariableSetId,
                                                  taskLog,
                                                  cancellationToken));

            return scriptActionProcessResult;
        }

        async Task<ScriptOutputActionProcessResult> Execute(
            ScriptOutputAction action,
            VariableCollection targetManifestVariables,
            UserId executionUserId,
            DeploymentConnectivityPolicy executionConnectivityPolicy,
            string manifestVariableSetId,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // A script output action with no registered orchestrator is ignored rather than
            // treated as an error, and contributes an empty result so the combined result is
            // unchanged.
            if (!actionCommandServiceMessageOrchestratorProvider.GetOrchestratorByScriptOutputActionName(action.Name, out var orchestrator))
                return new ScriptOutputActionProcessResult();

            taskLog.Info($"Executing {action.Name} Service Message Action");

            try
            {
                taskLog.Verbose($"Executing {action.Name} with {orchestrator.GetType().Name}");

                var orchestratorExecutionResult = await orchestrator.Execute(action,
                                                                             targetManifestVariables,
                                                                             executionUserId,
                                                                             executionConnectivityPolicy,
                                                                             manifestVariableSetId,
                                                                             taskLog,
                                                                             cancellationToken);

                // When the frozen health-check toggle is enabled, this method skips health checks
                // and manifest updates entirely and returns only the orchestrator's own result.
                if (new UseFrozenHealthCheckInServiceMessageProcessingFeatureToggle().IsEnabled == false)
                    await ProcessHealthChecksAndManifestUpdates(targetManifestVariables,
                                                                executionConnectivityPolicy,
                                                                manifestVariableSetId,
                                                                taskLog,
                                                                cancellationToken,
                                                                orchestratorExecutionResult);

                return orchestratorExecutionResult;
            }
            catch (Exception e)
            {
                // The error is logged with the orchestrator type and action name and then
                // rethrown, so one failing action stops the rest of the actions in Process.
                taskLog.Error($"Error running {orchestrator.GetType().Name} for {action.Name}: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Adds health-check results and variable changes to the orchestrator's result in place,
        /// then writes newly added targets to the manifest.
        /// </summary>
        async Task ProcessHealthChecksAndManifestUpdates(VariableCollection targetManifestVariables, DeploymentConnectivityPolicy executionConnectivityPolicy, string manifestVariableSetId, ITaskLog taskLog, CancellationToken cancellationToken, ScriptOutputActionProcessResult orchestratorExecutionResult)
        {
            // Health-check results are merged into the orchestrator's result before the manifest
            // update below, so anything the health checks add is included in what gets written.
            orchestratorExecutionResult.Add(await ExecuteHealthChecks(orchestratorExecutionResult.TargetIdsAdded, targetManifestVariables, taskLog, executionConnectivityPolicy, manifestVariableSetId, cancellationToken));
            // This runs after the health checks, so the variable it sets to include all machines
            // is merged last into the result for this action.
            orchestratorExecutionResult.Add(
                SetHealthCheckIncludeMachinesInDeploymentVariableIfWeDeletedAMachineJustLikeV1(orchestratorExecutionResult.TargetIdsRemoved));

            // The manifest update is skipped when there is no manifest variable set id; the health
            // checks and variable changes above are still merged into the returned result.
            if (manifestVariableSetId is not null)
                await DeploymentTargetServiceMessageOrchestratorBase.UpdateManifestWithNewlyAddedDeploymentTarget(unitOfWorkExecutor,
                                                                                                                  orchestratorExecutionResult,
                                                                                                                  manifestVariableSetId,
                                                                                                                  cancellationToken);
        }

        /// <summary>
        /// Returns a result that only sets the include-machines health-check variable, and only
        /// when some target was removed.
        /// </summary>
        ScriptOutputActionProcessResult SetHealthCheckIncludeMachinesInDeploymentVariableIfWeDeletedAMachineJustLikeV1(List<string> targetIdsRemoved)
        {
            /* Because we use V2 health check each time we loop through the targets,V is set to false after each loop for dynamic infrastructure steps.
            We did not have this issue in V1 because we set it straight away before hitting the loop of target machines.
            This is a V2 hack for now until we set EnableDynamicInfrastructure to True and remove all V1 code w/ SetHealthCheckIncludeMachinesInDeploymentVariableIfWeDeletedAMachineJustLikeV1 logic*/

            if (targetIdsRemoved.Any())
            {
                var actionResult = new ScriptOutputActionProcessResult();
                // Any removed target, even one, sets the variable to include any machine, so later
                // health checks are not limited to the machines already in the deployment.
                actionResult.TargetManifestVariablesToAddOrReplace.Add(new(SpecialVariables.Action.HealthCheck.IncludeMachinesInDeployment, HealthCheckIncludeMachinesInDeployment.IncludeCheckedMachines.ToString()));

                return actionResult;
            }

            // No removed targets means an empty result, leaving the include-machines variable as
            // it was.
            return new ScriptOutputActionProcessResult();
        }

        /// <summary>
        /// this is a thin wrapper over our health check code - there's a bit of layering involved here.
        /// The idea is that action command processors return a dictionary of target Ids,
        /// and we need to run the health check against each one.
        /// Health checks may return a further dictionary of targets in turn, which we need to run, too.
        /// We need to split things down because otherwise we'd need to repeat this
        /// mechanism in every action command service message processor and its orchestrator.
        /// That'd work, but I suspect would not be 'best practice' even if it did work.
        /// </summary>
        async Task<ScriptOutputActionProcessResult> ExecuteHealthChecks(List<string> targetIdsAdded, VariableCollection targetManifestVariables, ITaskLog taskLog, DeploymentConnectivityPolicy executionConnectivityPolicy, string manifestVariableSetId, CancellationToken cancellationToken)
        {
            var scriptOutputActionProcessResult = new ScriptOutputActionProcessResult();

            // Each newly added target is health-checked in turn, each with a fresh
            // HealthResultCollator so results from one target are not merged into another's
            // collator. An empty list of added targets runs no checks and returns an empty result.
            foreach (var targetId in targetIdsAdded)
                scriptOutputActionProcessResult.Add(await healthCheckerForNewDynamicInfrastructure.RunHealthCheck(targetId,
                                                                                                                  targetManifestVariables,
                                                                                                                  taskLog,
                                                                                                                  executionConnectivityPolicy,
                                                                                                                  manifestVariableSetId,
                                                                                                                  new HealthResultCollator(),
                                                                                                                  cancellationToken));

            return scriptOutputActionProcessResult;
        }
    }
}
