/*
 * Runs every action of a target discovery step in order, inside a single unit of work. For each
 * action it finds the action that triggered it anywhere in the plan. It then builds a discovery
 * scope and authentication details from that triggering action's variables and checks the step and
 * action run conditions. If all of that passes, it dispatches the action with the serialized
 * discovery context as a sensitive, action-scoped variable and publishes an event. A missing
 * triggering ID or failed credentials only warns and skips that action. A missing triggering
 * action, missing handler or run condition error throws and ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Octopus.Core.ExecutionsV2.Executions;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources.Machines.Events;
using Octopus.Core.Serialization.Json;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;
using Octopus.Variables;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public static class FROZEN_DeploymentTargetDiscoveryController
    {
        /// <summary>
        /// All log output for the step, including the dispatch's two log arguments, goes to the one
        /// task log fetched for the step here.
        /// </summary>
        public static async Task Execute(
            ExecutionPlan plan,
            BaseExecutionPlanner planner,
            PlannedStep step,
            ITaskLogFactory taskLogFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            BaseTagTesterFactory tagTesterFactory,
            CancellationToken cancellationToken)
        {
            var taskLog = taskLogFactory.GetTaskLog(step);

            await unitOfWorkExecutor.Execute(async (
                IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry,
                IFROZEN_TargetDiscoveryScopeFactory discoveryScopeFactory,
                ITargetDiscoveryAuthenticationDetailsFactory authenticationDetailsFactory,
                IActionHandlerRegistry actionHandlerRegistry,
                IActionDispatcher dispatcher,
                IIndex<string, IActionHandlerResolver> actionHandlerResolverFactory,
                IMediator mediator,
                CancellationToken ctx) =>
            {
                foreach (var discoveryAction in step.Actions)
                {
                    // A null triggering ID skips this action with a warning, before any lookup, so
                    // no step or action status is recorded for it.
                    if (discoveryAction.TriggeringActionId == null)
                    {
                        taskLog.Warn("Skipping target discovery as the triggering step not recorded when this deployment was created. Create a new deployment to use target discovery.");
                        continue;
                    }

                    // The triggering action is searched across the actions of every planned step,
                    // not just this one. SingleOrDefault throws if two planned actions share the
                    // ID.
                    var triggeringPlannedAction = plan.State.PlannedSteps.SelectMany(t => t.Actions)
                        .SingleOrDefault(a => a.ActionId == discoveryAction.TriggeringActionId);

                    if (triggeringPlannedAction is null)
                    {
                        throw new InvalidOperationException($"{nameof(PlannedAction)} with ID {discoveryAction.TriggeringActionId} not found");
                    }

                    // The scope is built from the triggering action, so the targets discovered
                    // depend on the action that requested discovery, not on the discovery action
                    // itself.
                    var scope = await discoveryScopeFactory.CreateForPlannedAction(
                        new ExecutionPlanDiscoveryContext(tagTesterFactory, plan),
                        triggeringPlannedAction,
                        ctx);

                    var actionHandlerForDiscoveryAction = actionHandlerRegistry.GetHandler(discoveryAction.ActionType, discoveryAction.Version);

                    if (actionHandlerForDiscoveryAction is null)
                    {
                        throw new InvalidOperationException($"{nameof(IActionHandler)} with type {discoveryAction.ActionType} and version {discoveryAction.Version} not found");
                    }

                    // The target type provider is chosen by the deployment target type that the
                    // discovery action's handler declares, in its latest registered version.
                    var deploymentTargetTypeProvider = deploymentTargetTypeRegistry.GetLatestTypeProviderById(actionHandlerForDiscoveryAction.DeploymentTargetType.Id);

                    // The triggering action's variables drive both the authentication details and
                    // the run condition checks below.
                    var variables = plan.Manifest.GetVariableDefinitions(tagTesterFactory, triggeringPlannedAction);

                    var authenticationDetailsResult = authenticationDetailsFactory.TryCreate(
                        plan.Environment.Id,
                        plan.Environment.ParentEnvironmentId,
                        deploymentTargetTypeProvider,
                        new ActionAndTargetScopedVariables(variables),
                        taskLog);

                    // Credential failure is checked before run conditions, so an action skipped
                    // here never has its step or action status recorded. The type's display name
                    // is logged as a warning and each error is logged verbosely.
                    if (authenticationDetailsResult is Octopus.Data.IFailureResult credentialsFailureResult)
                    {
                        taskLog.Warn($"Attempted to discover {deploymentTargetTypeProvider.DeploymentTargetType.DisplayName} targets however could not due to the following reasons:");
                        foreach (var error in credentialsFailureResult.Errors)
                        {
                            taskLog.Verbose($"  {error}");
                        }

                        continue;
                    }

                    // Run conditions are only evaluated once credentials succeeded; an error
                    // result is rethrown as its known execution exception.
                    var runActionResult = CheckRunConditionsAndProceed(planner, step, discoveryAction, variables, taskLog);
                    if (runActionResult.HasError)
                    {
                        throw runActionResult.Error!.GetKnownExecutionException();
                    }

                    if (!runActionResult.Value)
                    {
                        // Skips this action only; later discovery actions still decide for
                        // themselves.
                        continue;
                    }

                    // Reaching this line means the result was not an IFailureResult; the cast
                    // treats it as the success result carrying the authentication details.
                    var authenticationDetails = (Octopus.Data.ISuccessResult<ITargetDiscoveryAuthenticationDetails>)authenticationDetailsResult;

                    var discoveryContext = new TargetDiscoveryContext<ITargetDiscoveryAuthenticationDetails>(scope, authenticationDetails.Value);
                    taskLog.Info($"Discovering {deploymentTargetTypeProvider.DeploymentTargetType.DisplayName} deployment targets using scope '{JsonConvert.SerializeObject(discoveryContext.Scope)}'");

                    var command = new ActionCommand(discoveryAction, plan, planner);

                    // Property names are camel-cased, and sensitive strings in the context go
                    // through FlattenSensitiveStringConverter.
                    var jsonSettings = new JsonSerializerSettings
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver(),
                        Converters = new List<JsonConverter> { new FlattenSensitiveStringConverter() },
                    };
                    var json = JsonConvert.SerializeObject(discoveryContext, Formatting.None, jsonSettings);

                    var scopeSpecificationBuilder = new ScopeSpecificationBuilder(ScopeField.Action, new ScopeValue(discoveryAction.ActionId));

                    // The context is stored as a sensitive variable and scoped to the discovery
                    // action's ID, so it is bound to the action being dispatched.
                    command.ReplaceGlobalVariable("Octopus.TargetDiscovery.Context", json, isSensitive: true, scopeSpecificationBuilder.Build());
                    // The execution's FailTargetDiscovery flag is passed on as its string form.
                    command.ReplaceGlobalVariable(Octopus.Variables.Special.SpecialVariables.FailTargetDiscovery.ToString(), plan.Execution.FailTargetDiscovery.ToString());

                    // The action handler resolver is picked from the keyed index by
                    // "DeploymentTargetDiscoveryStepExecution".
                    await dispatcher.Dispatch(command, null, taskLog, taskLog, actionHandlerResolverFactory["DeploymentTargetDiscoveryStepExecution"], null, ctx);

                    var (deploymentId, runbookRunId) = GetDeploymentIdOrRunbookId(plan.Execution);

                    // The event is published only after the dispatch call has completed, and it
                    // records both the discovered target type and the triggering action's type.
                    await mediator.Publish(new TargetDiscoveryExecutedEvent(
                        deploymentId,
                        runbookRunId,
                        actionHandlerForDiscoveryAction.DeploymentTargetType.Id,
                        triggeringPlannedAction.ActionType,
                        discoveryContext.Authentication.Type,
                        discoveryContext.Authentication.AuthenticationMethod,
                        plan.Execution.DeployedById.ToUserId()),
                        ctx);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Maps the execution to a deployment ID or a runbook run ID by its execution type; any
        /// other type yields two nulls.
        /// </summary>
        private static (DeploymentId? deploymentId, RunbookRunId? runbookId) GetDeploymentIdOrRunbookId(IExecution execution)
        {
            switch (execution.ExecutionType)
            {
                case Server.ExecutionsV2.MessageContracts.ServiceBus.TinyType.ExecutionType.Deployment:
                    return (execution.Id.ToDeploymentId(), null);
                case Server.ExecutionsV2.MessageContracts.ServiceBus.TinyType.ExecutionType.RunbookRun:
                    return (null, execution.Id.ToRunbookRunId().ToRunbookRunId());
                default:
                    return (null, null);
            }
        }

        /// <summary>
        /// Records step status, and action status where needed, in the manifest and decides whether
        /// this action runs. In a step with actions A and B where the step condition fails, A
        /// (first) returns false without recording action status. B records step status with
        /// isFirstAction false, and then its action status is recorded with that false step result
        /// passed in.
        /// </summary>
        private static Result<bool> CheckRunConditionsAndProceed(BaseExecutionPlanner planner, PlannedStep step, PlannedAction action, VariableDictionary variables, ITaskLog taskLog)
        {
            // With a single action, that action is always treated as the first one, and only step
            // status is recorded.
            if (step.Actions.Count == 1)
            {
                return planner.RecordStepStatusInManifestAndProceed(step, variables, true, taskLog);
            }

            // The first action is identified by ActionId, not by reference.
            var isFirstAction = step.Actions.First().ActionId == action.ActionId;

            var stepStatus = planner.RecordStepStatusInManifestAndProceed(step, variables, isFirstAction, taskLog);

            // A step status error is returned before any action status is recorded.
            if (stepStatus.HasError)
            {
                return stepStatus;
            }

            // No error, but caller should skip this action.
            if (!stepStatus.Value && isFirstAction)
            {
                return Result<bool>.CreateSuccess(false);
            }

            // The step's proceed value is passed on, so the action decision can take the step
            // result into account.
            return planner.RecordActionStatusInManifestAndProceed(action, variables, taskLog, stepStatus.Value);
        }
    }
}
