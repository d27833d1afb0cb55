/*
 * Runs the target discovery step of a deployment or runbook run. When the resilient feature toggle
 * is off, StartStep runs the whole discovery through a controller call wrapped as a non-resilient
 * outcome. Otherwise it resolves the triggering action, the deployment target type and the
 * credentials, puts a JSON discovery context into a variable on an action command, and starts a
 * NewActionDispatcherExecution. When that dispatcher finishes, either at once or in a later
 * HandleStep call that forwards bus messages to it, OnTargetDiscoveryCompletion raises the
 * target-discovery-executed event. The dispatcher and the authentication type and method are kept
 * on this object so later calls can use them.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using NServiceBus;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Variables;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.ExecutionsV2.Model.Executions.DeploymentTargetDiscoveryExecution;

public class DeploymentTargetDiscoveryStepExecution : StepExecutionBase
{
    /// <summary>
    /// Backing field for the dispatcher, assigned through the private setter in
    /// CreateAndExecuteTargetDiscoveryCommand.
    /// </summary>
    private NewActionDispatcherExecution? newActionDispatcherExecution;

    public DeploymentTargetDiscoveryStepExecution(StepExecutionId id,
        Core.ExecutionsV2.Planning.PlannedStep plannedStep,
        TraceParent? traceParent,
        ActivitySpanId spanId,
        Microsoft.EntityFrameworkCore.Infrastructure.ILazyLoader? lazyLoader = null) :
        base(id, plannedStep, plannedStep.LogContext.CorrelationId, traceParent, spanId)
    {
        // Entity Framework Core supplies the loader when it materialises the entity; with a null
        // loader the getter just returns the backing field.
        LazyLoader = lazyLoader;
    }

    public override string StepType => "Target Discovery";

    public NewActionDispatcherExecution? NewActionDispatcherExecution
    {
        // When a loader is present it loads the navigation on first access, then returns the
        // field.
        get => LazyLoader.Load(this, ref newActionDispatcherExecution);
        private set => newActionDispatcherExecution = value;
    }

    public Microsoft.EntityFrameworkCore.Infrastructure.ILazyLoader? LazyLoader { get; }
    public byte[] DataVersion { get; private set; }

    /// <summary>
    /// Filled from the discovery context in StartStep and read by
    /// RaiseTargetDiscoveryExecutedEvent. They stay empty on paths that finish before credentials
    /// are found.
    /// </summary>
    public string AuthenticationType { get; private set; } = string.Empty;
    public string AuthenticationMethod { get; private set; } = string.Empty;

    public override async Task<ExecutionOutcome> StartStep(StepExecutionProps props,
        IExecutionCancellation executionCancellation)
    {
        // The toggle chooses between the one-call controller run and the dispatcher-based flow
        // below.
        var resilientCloudTargetDiscoveryEnabled = await props.ExecutionFeatureToggles
            .ResilientCloudTargetDiscoveryFeatureToggle
            .IsEnabled(executionCancellation.OperationCancellationToken);

        if (!resilientCloudTargetDiscoveryEnabled)
        {
            // The controller run is awaited inside this call and wrapped as the step's outcome.
            var deploymentTargetDiscoveryExecutionOutcome = await ExecutionOutcome
                .CreateOutcomeForNonResilientExecutionAsync(async token =>
                {     
                    await
                        Orchestration.ServerTasks.Deploy.PlannedStepControllers.FROZEN_DeploymentTargetDiscoveryController.Execute(
                            props.DeploymentPlan,
                            props.DeploymentPlanner,
                            PlannedStep,
                            props.TaskLogFactory,
                            props.UnitOfWorkExecutor,
                            props.TagTesterFactory,
                            token);
                }, executionCancellation.OperationCancellationToken);
            
            return deploymentTargetDiscoveryExecutionOutcome;
        }

        var taskLog = props.TaskLogFactory.GetTaskLog(PlannedStep);
        var plan = props.DeploymentPlan;
        var discoveryAction = GetPlannedActionOrThrow();

        // Deployments created without a recorded triggering action skip discovery with a warning
        // rather than failing.
        if (discoveryAction.TriggeringActionId == null)
        {
            taskLog.Warn(
                "Skipping target discovery as the triggering step not recorded when this deployment was created. Create a new deployment to use target discovery.");
            return ExecutionOutcome.Complete();
        }
        // The triggering action supplies the scope and the variables that discovery runs against.
        var triggeringAction = GetTriggeringPlannedAction(discoveryAction, plan); 
        
        if (triggeringAction == null)
        {
            return ExecutionOutcome.Failed(
                KnownExecutionError.CreateGeneralError(
                    $"PlannedAction with ID {discoveryAction.TriggeringActionId} not found"));
        }

        var discoveryScope = CreateTargetDiscoveryScope(props, triggeringAction);
        // The discovery action's handler, found by action type and version, names the deployment
        // target type to discover. If no handler is found, the step fails.
        var actionHandlerDeploymentTargetTypeId =
            GetDeploymentTargetTypeIdFromActionHandlerForDiscoveryAction(props, discoveryAction);
        if (actionHandlerDeploymentTargetTypeId == null)
        {
            return ExecutionOutcome.Failed(
                KnownExecutionError.CreateGeneralError(
                    $"{nameof(IActionHandler)} with type {discoveryAction.ActionType} and version {discoveryAction.Version} not found"));
        }

        var deploymentTargetTypeProvider =
            props.DeploymentTargetTypeRegistry.GetLatestTypeProviderById(actionHandlerDeploymentTargetTypeId);
        // Variable definitions scoped to the triggering action feed the credential lookup.
        var variableDefinitions = plan.Manifest.GetVariableDefinitions(props.TagTesterFactory, triggeringAction);

        var getAuthCredentialsResult = props.TargetDiscoveryAuthenticationDetailsFactory
            .TryCreate(plan.Environment.Id, plan.Environment.ParentEnvironmentId, deploymentTargetTypeProvider,
                new ActionAndTargetScopedVariables(variableDefinitions), taskLog);

        // Missing credentials only warn, log each reason verbosely and complete the step, so the
        // deployment continues without discovered targets.
        if (getAuthCredentialsResult is Octopus.Data.IFailureResult failure)
        {
            taskLog.Warn(
                $"Attempted to discover {deploymentTargetTypeProvider.DeploymentTargetType.DisplayName} targets however could not due to the following reasons:");
            foreach (var message in failure.Errors)
            {
                taskLog.Verbose($"  {message}");
            }

            return ExecutionOutcome.Complete(); // Target discovery could fail for a variety of reasons. Just move on with the deployment.
        }

        // The planner records the step status in the manifest and answers whether to run. An error
        // fails the step with an activity error, and false completes it without discovery.
        var recordStepStatusInManifestAndProceedResult = props.DeploymentPlanner.RecordStepStatusInManifestAndProceed(
            PlannedStep,
            variableDefinitions,
            true,
            taskLog);

        if (recordStepStatusInManifestAndProceedResult.HasError)
        {
            return ExecutionOutcome.Failed(
                KnownExecutionError.CreateActivityFailedError(recordStepStatusInManifestAndProceedResult.Error
                    .Message));
        }

        var shouldExecute = recordStepStatusInManifestAndProceedResult.Value;
        if (!shouldExecute) return ExecutionOutcome.Complete();

        // Failure results returned at the check above; this cast assumes what remains is a
        // success.
        var successResult = (Octopus.Data.ISuccessResult<ITargetDiscoveryAuthenticationDetails>)getAuthCredentialsResult;
        var discoveryContext =
            new TargetDiscoveryContext<ITargetDiscoveryAuthenticationDetails>(discoveryScope, successResult.Value);

        // Stored on the instance because the event may be raised in a later HandleStep call, not
        // in this one.
        AuthenticationType = discoveryContext.Authentication.Type;
        AuthenticationMethod = discoveryContext.Authentication.AuthenticationMethod;

        taskLog.Info(
            $"Discovering {deploymentTargetTypeProvider.DeploymentTargetType.DisplayName} deployment targets using scope '{Newtonsoft.Json.JsonConvert.SerializeObject(discoveryContext.Scope)}'");

        // Errors and a still-running dispatcher are returned unchanged. Only a dispatcher that
        // finished at once reaches the event here; otherwise HandleStep raises it later.
        var outcome = await CreateAndExecuteTargetDiscoveryCommand(props, discoveryContext, executionCancellation);
        if (outcome.HasError || outcome.Status == ExecutionStatus.Executing)
            return outcome;

        return await OnTargetDiscoveryCompletion(props, executionCancellation, discoveryAction);
    }

    public override async Task<ExecutionOutcome> HandleStep(StepExecutionProps props, IMessage message,
        IExecutionCancellation executionCancellation)
    {
        // HandleStep needs the dispatcher that StartStep created; without it the execution state
        // is invalid.
        if (NewActionDispatcherExecution == null) throw new InvalidExecutionStateException("We should be executing a new action dispatcher execution.");
        
        // The dispatcher props are rebuilt from a new planner command on every message. Only the
        // dispatcher execution object carries over from StartStep.
        var plannedAction = GetPlannedActionOrThrow();
        var command = props.DeploymentPlanner.CreateCommand(plannedAction);
        var dispatcherExecutionProps = await GetDispatcherExecutionProps(props, command, executionCancellation);
        
        var outcome = await NewActionDispatcherExecution.Handle(dispatcherExecutionProps, message, executionCancellation);
        // Each message either keeps the step Executing or, once the dispatcher completes, leads to
        // the completion event.
        if (outcome.HasError || outcome.Status == ExecutionStatus.Executing)
            return outcome;
        
        return await OnTargetDiscoveryCompletion(props, executionCancellation, plannedAction);
    }
    
    private Core.ExecutionsV2.Planning.PlannedAction GetPlannedActionOrThrow()
    {
        // SingleOrDefault throws for several actions and returns null for none, which throws here.
        // Either way the step must hold exactly one action.
        return PlannedStep.Actions.SingleOrDefault() ?? throw new InvalidExecutionStateException($"Deployment target discovery should only have 1 action, but we found {PlannedStep.Actions.Count}.");
    }

    private static ActionCommand CreateCommand(StepExecutionProps props, Core.ExecutionsV2.Planning.PlannedAction plannedAction, ExecutionPlan plan)
    {
        return new ActionCommand(plannedAction, plan, props.DeploymentPlanner);
    }

    private async Task<ExecutionOutcome> CreateAndExecuteTargetDiscoveryCommand(StepExecutionProps props, TargetDiscoveryContext<ITargetDiscoveryAuthenticationDetails> discoveryContext, IExecutionCancellation executionCancellation)
    {
        var plan = props.DeploymentPlan;
        
        var plannedAction = GetPlannedActionOrThrow();
        var command = CreateCommand(props, plannedAction, plan);
        // Camel-case property names and the sensitive-string converter shape the serialized
        // discovery context placed in the variable.
        var jsonSettings = new Newtonsoft.Json.JsonSerializerSettings
        {
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
            Converters = new List<Newtonsoft.Json.JsonConverter>
            {
                new Core.Serialization.Json.FlattenSensitiveStringConverter()
            }
        };
        var variableJson = Newtonsoft.Json.JsonConvert.SerializeObject(discoveryContext,
            Newtonsoft.Json.Formatting.None,
            jsonSettings);
        
        // The context variable is scoped to this action's id, so it applies to the discovery
        // action only.
        var scope = new ScopeSpecificationBuilder(ScopeField.Action, new ScopeValue(plannedAction.ActionId));
        command.ReplaceGlobalVariable("Octopus.TargetDiscovery.Context", variableJson, true, scope.Build());
        // The plan's FailTargetDiscovery flag is passed down to the action as a string variable.
        command.ReplaceGlobalVariable(SpecialVariables.FailTargetDiscovery.ToString(),
            plan.Execution.FailTargetDiscovery.ToString(), false);
        
        // A new dispatcher with a new id replaces any earlier one; HandleStep forwards messages to
        // this instance.
        NewActionDispatcherExecution = new NewActionDispatcherExecution(
            new DispatcherExecutionId());
        
        var dispatcherExecutionProps = await GetDispatcherExecutionProps(props, command, executionCancellation);
        var outcome = await NewActionDispatcherExecution.Start(dispatcherExecutionProps, executionCancellation);

        return outcome;
    }

    /// <summary>
    /// Shared completion hook used by both StartStep and HandleStep once the dispatcher has
    /// finished.
    /// </summary>
    private async Task<ExecutionOutcome> OnTargetDiscoveryCompletion(StepExecutionProps props,
        IExecutionCancellation executionCancellation,
        Core.ExecutionsV2.Planning.PlannedAction discoveryAction)
    {
        return await RaiseTargetDiscoveryExecutedEvent(props, discoveryAction, executionCancellation);
    }

    private async Task<ExecutionOutcome> RaiseTargetDiscoveryExecutedEvent(StepExecutionProps props,
        Core.ExecutionsV2.Planning.PlannedAction plannedAction,
        IExecutionCancellation executionCancellation)
    {
        // StartStep checked both lookups before starting the dispatcher, so a miss here throws as
        // invalid state instead of failing the step.
        var deploymentTargetTypeId = GetDeploymentTargetTypeIdFromActionHandlerForDiscoveryAction(props, plannedAction);
        if (deploymentTargetTypeId is null)
        {
            throw new InvalidExecutionStateException("Deployment target type id should exist.");
        }
        
        var triggeringAction = GetTriggeringPlannedAction(plannedAction, props.DeploymentPlan);
        if (triggeringAction is null)
        {
            throw new InvalidExecutionStateException("Triggering planned action should exist.");
        }

        // One of the two ids is set according to the execution type; any other type passes both as
        // null.
        var (deploymentId, runbookRunId) = GetDeploymentIdOrRunbookId(props.DeploymentPlan.Execution);
        
        var eventRaisedResult = await props.TargetDiscoveryExecutedEventRaiser.RaiseTargetDiscoveryExecutedEvent(
            plannedAction.ActionId,
            deploymentId,
            runbookRunId,
            deploymentTargetTypeId,
            triggeringAction.ActionType,
            AuthenticationType,
            AuthenticationMethod,
            props.DeploymentPlan.Execution.DeployedById.ToUserId(),
            executionCancellation);

        if (eventRaisedResult.HasError)
        {
            return ExecutionOutcome.Failed(eventRaisedResult.Error);
        }

        var returnOutcome = ExecutionOutcome.Complete();
        // A raiser that returns an event has it attached to the completed outcome as a message.
        // The service-based raiser publishes the event itself and returns null, which gives a
        // plain Complete.
        return eventRaisedResult.Value is null
            ? returnOutcome
            : returnOutcome.WithMessages(eventRaisedResult.Value);
    }

    private static Core.ExecutionsV2.Planning.PlannedAction? GetTriggeringPlannedAction(
        Core.ExecutionsV2.Planning.PlannedAction plannedAction, ExecutionPlan plan)
    {
        // Searches every action of every planned step; SingleOrDefault throws if two actions share
        // the triggering id.
        return plan.State.PlannedSteps
            .SelectMany(step => step.Actions)
            .SingleOrDefault(a => a.ActionId == plannedAction.TriggeringActionId);
    }

    private static string? GetDeploymentTargetTypeIdFromActionHandlerForDiscoveryAction(StepExecutionProps props, Core.ExecutionsV2.Planning.PlannedAction plannedAction)
    {
        // Returns null when no handler is registered for that type and version; the
        // null-conditional stops before DeploymentTargetType is read.
        return props.ActionHandlerRegistry.GetHandler(plannedAction.ActionType,
                plannedAction.Version)
            ?.DeploymentTargetType
            .Id;
    }
    
    private static (DeploymentId? deploymentId, RunbookRunId? runbookRunId) GetDeploymentIdOrRunbookId(Core.ExecutionsV2.Executions.IExecution execution)
    {
        switch (execution.ExecutionType)
        {
            case ExecutionType.Deployment:
                return (execution.Id.ToDeploymentId(), null);
            case ExecutionType.RunbookRun:
                return (null, execution.Id.ToRunbookRunId().ToRunbookRunId());
            default:
                return (null, null);
        }
    }
    
    /// <summary>
    /// Builds dispatcher props around the command using the target-discovery action handler
    /// resolver and the step task log's correlation id. The worker name is resolved for the action
    /// with no target.
    /// </summary>
    async Task<DispatcherExecutionProps> GetDispatcherExecutionProps(StepExecutionProps props, ActionCommand command, IExecutionCancellation executionCancellation)
    {
        var taskLog = props.TaskLogFactory.GetTaskLog(PlannedStep);     
        var workerName = await props.WorkerNameResolver.WorkerNameForActionAndTarget(command.Action, null, executionCancellation);
        
        var newActionDispatcherExecutionProps = new DispatcherExecutionProps(
            props,
            Id,
            null,
            null,
            command,
            props.DeploymentTargetDiscoveryActionHandlerResolver,
            props.ServerTaskCorrelationId,
            taskLog.CorrelationId.ToCorrelationId(),
            taskLog.CorrelationId.ToCorrelationId(),
            null,
            null,
            null,
            workerName);
        
        return newActionDispatcherExecutionProps;
    }
    
    /// <summary>
    /// Scope for discovery is derived from the space, the project, the execution plan and the
    /// triggering action.
    /// </summary>
    private static TargetDiscoveryScope? CreateTargetDiscoveryScope(StepExecutionProps props, Core.ExecutionsV2.Planning.PlannedAction triggeringPlannedAction)
    {
        return TargetDiscoveryScopeFactory.CreateForPlannedAction(
            props.SpaceName,
            props.ProjectName,
            new ExecutionPlanDiscoveryContext(props.TagTesterFactory, props.DeploymentPlan),
            triggeringPlannedAction);
    }
}
