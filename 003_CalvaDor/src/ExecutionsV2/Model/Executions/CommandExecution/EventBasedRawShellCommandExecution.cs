/*
 * Runs a raw shell command as a ScriptExecution in the event-based pipeline. Create builds the
 * command, resolves the machine and creates the script execution; both are kept for later calls.
 * StartInternal starts the command's scripts with no files, no bootstrapper arguments and no
 * isolation. HandleInternal passes each message through and, once the script completes, appends
 * the command's output variables. The script props are rebuilt from the dispatcher props on each
 * call and require resilient step props.
 */
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.Executions.ScriptExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps;
using Octopus.Tentacle.Contracts;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Model.Executions.CommandExecution;

public class EventBasedRawShellCommandExecution : BaseCommandExecution
{
    private EventBasedRawShellCommandExecution(CommandExecutionId id) : base(id)
    {
        ScriptExecution = null;
        Command = null;
    }

    private EventBasedRawShellCommandExecution(CommandExecutionId id, ScriptExecution scriptExecution, RawShellCommand command) : base(id)
    {
        ScriptExecution = scriptExecution;
        Command = command;
    }

    public RawShellCommand Command { get; private set; }

    public ScriptExecution ScriptExecution { get; private set; }

    /// <summary>
    /// Builds the command and looks up the machine before anything else, so a failing builder or
    /// machine lookup throws before a ScriptExecution is created. Each call gets a new
    /// CommandExecutionId.
    /// </summary>
    public static BaseCommandExecution Create(
        NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        IRawShellCommandBuilder rawShellCommandBuilder,
        ExecutionsWorker executionsWorker,
        bool executeOnDeploymentTarget)
    {
        var command = rawShellCommandBuilder.Build();
        var dispatcherExecutionProps = newActionDispatcherExecutionProps.DispatcherExecutionProps;
        var machine = dispatcherExecutionProps.GetMachineToExecuteOnOrThrow(executeOnDeploymentTarget, executionsWorker);

        // The `as` cast gives the worker argument only when the chosen machine is an
        // ExecutionsWorker. For a deployment target it passes null, and the target is passed
        // separately from the dispatcher props.
        var scriptExecution = ScriptExecutionFactory.Create(
            dispatcherExecutionProps.StepExecutionProps.ProcessExecutionId,
            dispatcherExecutionProps.StepExecutionId,
            dispatcherExecutionProps.MachineExecutionId,
            dispatcherExecutionProps.ActionExecutionId,
            null,
            machineId: machine.Id.ToMachineId(),
            deploymentTarget: dispatcherExecutionProps.DeploymentTarget,
            worker: machine as ExecutionsWorker,
            command.IsolationMutexTimeout,
            "RunningScript",
            dispatcherExecutionProps.RootCorrelationId,
            null
        );

        return new EventBasedRawShellCommandExecution(new CommandExecutionId(), scriptExecution, command);
    }

    /// <summary>
    /// ScriptExecution.Start returns its outcome directly rather than as a task. The only await is
    /// on an already completed task, which lets the method keep its async form.
    /// </summary>
    protected override async Task<ExecutionOutcome> StartInternal(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;

        var dispatcherExecutionProps = newActionDispatcherExecutionProps.DispatcherExecutionProps;
        var scriptCollection = new ScriptCollection(Command.Scripts);

        // Isolation is fixed at NoIsolation for every machine here, unlike the Calamari path,
        // which derives it from the machine type. The isRaw flag and the Kubernetes pod service
        // account come from the command.
        return ScriptExecution.Start(
            GetScriptExecutionProps(newActionDispatcherExecutionProps),
            scriptCollection: scriptCollection,
            files: Array.Empty<ScriptFileWithContent>(),
            bootstrapperArguments: Array.Empty<string>(),
            scriptIsolationLevel: ScriptIsolationLevel.NoIsolation,
            actionId: dispatcherExecutionProps.PlannedActionId,
            deploymentTarget: dispatcherExecutionProps.DeploymentTarget,
            taskLogCorrelationId: dispatcherExecutionProps.TaskLogForActionAndTargetCorrelationId,
            isRaw: true,
            serviceAccountName: Command.KubernetesScriptPodServiceAccountName);
    }

    /// <summary>
    /// Unlike the Calamari execution, this does not filter messages by action execution id; each
    /// message is handed to ScriptExecution.Handle.
    /// </summary>
    protected override async Task<ExecutionOutcome> HandleInternal(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, IMessage message, IExecutionCancellation executionCancellation)
    {
        var scriptExecutionProps = GetScriptExecutionProps(newActionDispatcherExecutionProps);
        var outcome = await ScriptExecution.Handle(scriptExecutionProps, message, executionCancellation);
            
        return ProcessScriptExecutionOutput(outcome);
    }

    /// <summary>
    /// Output variables are appended only when ScriptExecution reports completion, so outcomes from
    /// a run still in progress leave OutputVariables unchanged.
    /// </summary>
    private ExecutionOutcome ProcessScriptExecutionOutput(ExecutionOutcome outcome)
    {
        if (ScriptExecution.IsComplete)
        {
            ScriptExecution.OutputVariables.AddRange(Command.OutputVariables);
        }

        return outcome;
    }

    /// <summary>
    /// Requires a completed, non-failed script; otherwise it throws. It then maps the script result
    /// through the same two conversions the Calamari execution uses.
    /// </summary>
    public override ExecutionsActionResult GetActionResultOrThrow()
    {
        if (ScriptExecution.IsComplete is false || ScriptExecution.HasFailed)
        {
            throw new InvalidExecutionStateException(
                "Attempting to access action handler result when script execution is not completed or has failed.");
        }
        
        return MapFromActionHandlerResultToExecutionsActionResult.Map(ScriptActionHandlerResult.FromScriptResult(ScriptExecution.GetScriptResult()));
    }
    
    /// <summary>
    /// GetResilientStepExecutionPropsOrThrow makes both Start and Handle throw when the step props
    /// are not resilient. The process static data and instance environment come from those
    /// resilient props.
    /// </summary>
    private static ScriptExecutionProps GetScriptExecutionProps(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps)
    {
        var stepExecutionProps = newActionDispatcherExecutionProps.DispatcherExecutionProps.StepExecutionProps;
        var resilientStepExecutionPropsOrThrow = stepExecutionProps.GetResilientStepExecutionPropsOrThrow();

        var serviceMessageProps = newActionDispatcherExecutionProps.CreateServiceMessageProps();

        return new ScriptExecutionProps(
            resilientStepExecutionPropsOrThrow.ProcessStaticData,
            resilientStepExecutionPropsOrThrow.OctopusInstanceEnvironment,
            serviceMessageProps,
            stepExecutionProps.ExecutionFeatureToggles,
            newActionDispatcherExecutionProps.DispatcherExecutionProps.TaskLogForActionAndTarget);
    }
}
