/*
 * Runs the target discovery actions of a planned step. For each action it finds the planned action
 * that triggered discovery and builds a discovery scope from it. It also builds authentication
 * details for the target type declared by the action's handler. If those succeed and run
 * conditions allow, it dispatches the action with the serialized discovery context injected as an
 * action-scoped variable, then publishes a TargetDiscoveryExecutedEvent. All actions run inside
 * one unit of work whose services the executor supplies. Failed authentication only logs and skips
 * the action, while a missing triggering action or handler throws and ends the step.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Features.DeploymentSettings;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources.Machines.Events;
using Octopus.Core.Serialization.Json;
using Octopus.Data;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

public class DeploymentTargetDiscoveryController : IPlannedStepController
{
    readonly ITaskLogFactory taskLogFactory;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly TagTesterFactory tagTesterFactory;
    /// <summary>
    /// Decides whether the execution's FailTargetDiscovery setting is passed to each dispatched
    /// action.
    /// </summary>
    readonly FailTargetDiscoveryStepsFeatureToggle failTargetDiscoveryStepsFeatureToggle;

    public DeploymentTargetDiscoveryController(ITaskLogFactory taskLogFactory,
                                               IUnitOfWorkExecutor unitOfWorkExecutor,
                                               TagTesterFactory tagTesterFactory,
                                               FailTargetDiscoveryStepsFeatureToggle failTargetDiscoveryStepsFeatureToggle)
    {
        this.taskLogFactory = taskLogFactory;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.tagTesterFactory = tagTesterFactory;
        this.failTargetDiscoveryStepsFeatureToggle = failTargetDiscoveryStepsFeatureToggle;
    }

    public async Task Execute(
            ExecutionPlan plan,
            BaseExecutionPlanner planner,
            ITaskLog rootTaskLog,
            PlannedStep step,
            CancellationToken cancellationToken)
    {
        // One log per step, used both for warnings here and as both log arguments to the
        // dispatcher.
        var taskLog = taskLogFactory.GetTaskLog(step);

        // The lambda's service parameters and ctx are supplied by the unit of work. The feature
        // toggle check further down uses the outer cancellationToken instead.
        await unitOfWorkExecutor.Execute(
            async (
                IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry,
                ITargetDiscoveryScopeFactory discoveryScopeFactory,
                ITargetDiscoveryAuthenticationDetailsFactory authenticationDetailsFactory,
                IActionHandlerRegistry actionHandlerRegistry,
                IActionDispatcher dispatcher,
                IIndex<string, IActionHandlerResolver> actionHandlerResolverFactory,
                IMediator mediator,
                CancellationToken ctx) =>
            {
                // Each action is handled on its own, so a skipped action does not stop the actions
                // after it.
                foreach (var discoveryAction in step.Actions)
                {
                    // A missing trigger id only warns and skips this action; it does not fail the
                    // step.
                    if (discoveryAction.TriggeringActionId == null)
                    {
                        taskLog.Warn(
                            "Skipping target discovery as the triggering step not recorded when this deployment was created. Create a new deployment to use target discovery.");
                        continue;
                    }

                    // The search spans every planned step in the plan. No match throws below, and
                    // SingleOrDefault itself throws if two actions share the id.
                    var triggeringPlannedAction = plan.State.PlannedSteps
                        .SelectMany(r => r.Actions)
                        .SingleOrDefault(a => a.ActionId == discoveryAction.TriggeringActionId);
                    if (triggeringPlannedAction == null)
                        throw new InvalidOperationException(
                            $"{nameof(PlannedAction)} with ID {discoveryAction.TriggeringActionId} not found");
                    // The scope is built from the triggering action, not from the discovery action
                    // being run.
                    var discoveryScope = await discoveryScopeFactory.CreateForPlannedAction(
                        new ExecutionPlanDiscoveryContext(tagTesterFactory, plan),
                        triggeringPlannedAction,
                        ctx);
                    // The handler is looked up by both type and version. Its DeploymentTargetType
                    // picks the target type provider and is reported in the event.
                    var actionHandlerForDiscoveryAction =
                        actionHandlerRegistry.GetHandler(discoveryAction.ActionType, discoveryAction.Version);
                    if (actionHandlerForDiscoveryAction == null)
                        throw new InvalidOperationException(
                            $"{nameof(IActionHandler)} with type {discoveryAction.ActionType} and version {discoveryAction.Version} not found");

                    var targetTypeProvider = deploymentTargetTypeRegistry.GetLatestTypeProviderById(
                        actionHandlerForDiscoveryAction.DeploymentTargetType.Id);
                    // These variables, resolved for the triggering action, feed both
                    // authentication and the run condition checks.
                    var variables =
                        plan.Manifest.GetVariableDefinitions(tagTesterFactory, triggeringPlannedAction, null, null);
                    var authenticationDetailsResult = authenticationDetailsFactory.TryCreate(
                        plan.Environment.Id, plan.Environment.ParentEnvironmentId, targetTypeProvider,
                        new ActionAndTargetScopedVariables(variables),
                        taskLog);

                    // On failure the header is logged as a warning and each error at verbose
                    // level. Nothing is dispatched or published for this action.
                    if (authenticationDetailsResult is IFailureResult failureResult)
                    {
                        taskLog.Warn(
                            $"Attempted to discover {targetTypeProvider.DeploymentTargetType.DisplayName} targets however could not due to the following reasons:");
                        foreach (var error in failureResult.Errors)
                        {
                            taskLog.Verbose($"  {error}");
                        }
                    }
                    else
                    {
                        // Run conditions are checked only after authentication succeeds. A false
                        // result skips this action only, and later discovery actions in this
                        // step still decide for themselves.
                        var runConditionsMet = CheckRunConditionsAndProceed(planner, step, discoveryAction, variables, taskLog);
                        if (!runConditionsMet)
                        {
                            continue;
                        }

                        // Any result that is not an IFailureResult is cast to a success result
                        // here; another result type would throw InvalidCastException.
                        var authentication = ((ISuccessResult<ITargetDiscoveryAuthenticationDetails>)authenticationDetailsResult).Value;
                        var discoveryContext = new TargetDiscoveryContext<ITargetDiscoveryAuthenticationDetails>(
                            discoveryScope,
                            authentication);
                        // The logged scope uses default JsonConvert settings, so its property
                        // casing can differ from the camel-cased context injected below.
                        taskLog.Info(
                            $"Discovering {targetTypeProvider.DeploymentTargetType.DisplayName} deployment targets using scope '{JsonConvert.SerializeObject(discoveryContext.Scope)}'");
                        var command = new ActionCommand(discoveryAction, plan, planner);
                        // Property names are camel-cased and sensitive strings pass through
                        // FlattenSensitiveStringConverter before the context becomes a variable
                        // value.
                        var jsonSerializerSettings = new JsonSerializerSettings
                        {
                            ContractResolver = new CamelCasePropertyNamesContractResolver(),
                            Converters = new JsonConverter[] { new FlattenSensitiveStringConverter() }
                        };
                        var discoveryContextAsJson = JsonConvert.SerializeObject(discoveryContext,
                            Formatting.None,
                            jsonSerializerSettings);
                        // Scoping by the discovery action's id limits the context variable to this
                        // action, so several discovery actions in one step each see their own
                        // context.
                        var variableScope = new ScopeSpecificationBuilder(ScopeField.Action, new ScopeValue(discoveryAction.ActionId)).Build();
                        command.ReplaceGlobalVariable(
                            "Octopus.TargetDiscovery.Context",
                            discoveryContextAsJson,
                            true,
                            variableScope);
                        // The toggle is read once per dispatched action. Unlike the context
                        // variable, this variable is set with a null scope.
                        if (await failTargetDiscoveryStepsFeatureToggle.IsEnabled(cancellationToken))
                        {
                            command.ReplaceGlobalVariable(
                                SpecialVariables.FailTargetDiscovery.ToString(),
                                plan.Execution.FailTargetDiscovery.ToString(),
                                false,
                                null);
                        }

                        // The resolver is chosen by this controller's type name as the key in the
                        // indexed registrations.
                        await dispatcher.Dispatch(
                            command,
                            null,
                            taskLog,
                            taskLog,
                            actionHandlerResolverFactory[nameof(DeploymentTargetDiscoveryController)],
                            null,
                            ctx);
                        // Reached only after dispatch returns without throwing, so the event is
                        // published only for actions that were dispatched.
                        var (deploymentId, runbookRunId) = GetDeploymentIdOrRunbookId(plan.Execution);
                        await mediator.Publish(
                            new TargetDiscoveryExecutedEvent(deploymentId, runbookRunId,
                                actionHandlerForDiscoveryAction.DeploymentTargetType.Id, triggeringPlannedAction.ActionType,
                                discoveryContext.Authentication.Type,
                                discoveryContext.Authentication.AuthenticationMethod,
                                plan.Execution.DeployedById.ToUserId()),
                            ctx);
                    }
                }
            }, cancellationToken);
    }

    /// <summary>
    /// Maps the execution's type to an id. A deployment gives (deploymentId, null), a runbook gives
    /// (null, runbookRunId), and any other type gives (null, null).
    /// </summary>
    private static (DeploymentId? DeploymentId, RunbookRunId? RunbookRunId) GetDeploymentIdOrRunbookId(Octopus.Core.ExecutionsV2.Executions.IExecution execution)
    {
        return execution.ExecutionType switch
        {
            ExecutionType.Deployment => (execution.Id.ToDeploymentId(), null),
            ExecutionType.Runbook => (null, execution.Id.ToRunbookRunId().ToRunbookRunId()),
            _ => (null, null)
        };
    }
    
    /// <summary>
    /// Records step and action run status through the planner and returns whether this discovery
    /// action should run. For a step with actions A and B, A records step status with isFirstAction
    /// true and stops if the step cannot proceed, else records its own action status. B records
    /// step status with false and then its action status, passing along stepCanProceed. A
    /// single-action step records only step status.
    /// </summary>
    private bool CheckRunConditionsAndProceed(BaseExecutionPlanner planner, PlannedStep step, PlannedAction action, VariableDictionary variables, ITaskLog taskLog)
    {
        // If there is only one action in the step, then this must determine whether the step runs.
        if (step.Actions.Count == 1)
        {
            // This is the action that must determine whether the step runs.
            return Proceeds(planner.RecordStepStatusInManifestAndProceed(step, variables, true, taskLog));
        }
        // If there are multiple actions, then this action must make its own determination
        var firstAction = step.Actions.First();
        // This is the action that must determine whether the step runs
        var isFirstAction = firstAction.ActionId == action.ActionId;
        // The step status is recorded for every action, with isFirstAction telling the planner
        // whether this action is the one that decides the step.
        var stepCanProceed = Proceeds(planner.RecordStepStatusInManifestAndProceed(step, variables, isFirstAction, taskLog));
        
        // A later action whose step cannot proceed still falls through, so the planner records its
        // status with stepCanProceed false.
        if (!stepCanProceed && isFirstAction)
        {
            // The action must not proceed either
            return false;
        }
        
        // Now make a determination for the action
        return Proceeds(planner.RecordActionStatusInManifestAndProceed(action, variables, taskLog, stepCanProceed));
    }

    // A run condition that could not be evaluated stops the step with its error.
    static bool Proceeds(CalvaDor.ExecutionsV2.Model.Executions.Result<bool> result) => result.HasError ? throw result.Error.GetKnownExecutionException() : result.Value;
}
