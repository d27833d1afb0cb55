/*
 * Wraps one Calamari run for the event-based pipeline and turns its progress and result into
 * execution outcomes. Create builds the Calamari command, resolves the machine, derives the
 * isolation level, checks the script files and stores the resulting CalamariExecution, which every
 * later call shares. StartInternal starts that execution, and HandleInternal forwards each bus
 * message addressed to this action. When the inner execution has failed, its error is folded into
 * the returned outcome. GetActionResultOrThrow maps the script result, but only once the run has
 * completed without failure.
 */
using System.Diagnostics;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.ScriptExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps;
using Octopus.Tentacle.Contracts;
using NServiceBus;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

namespace CalvaDor.ExecutionsV2.Model.Executions.CommandExecution;

/// <summary>
/// Shows the inner execution's completion and success flags in the debugger, because this wrapper
/// keeps no status of its own.
/// </summary>
[DebuggerDisplay("HasCompleted: {CalamariExecution.HasCompleted}, HasSucceeded: {CalamariExecution.HasSucceeded}")]
public class EventBasedCalamariCommandExecution : BaseCommandExecution
{
    private EventBasedCalamariCommandExecution(CommandExecutionId id) : base(id)
    {
        CalamariExecution = null;
    }

    private EventBasedCalamariCommandExecution(CommandExecutionId id, CalamariExecution? calamariExecution) : base(id)
    {
        CalamariExecution = calamariExecution;
    }

    public CalamariExecution CalamariExecution { get; private set; }

    /// <summary>
    /// All validation runs inside CreateCalamariExecution before the wrapper is built: machine
    /// lookup, isolation level and the file-type check. If any of them throws, no execution object
    /// comes back. Each call gets a new CommandExecutionId.
    /// </summary>
    public static BaseCommandExecution Create(
        NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        ICalamariCommandBuilder calamariCommandBuilder,
        ExecutionsWorker executionsWorker,
        ActionContainerDetails actionContainerDetails,
        bool executeOnDeploymentTarget)
    {
        var calamariExecution = CreateCalamariExecution(
            newActionDispatcherExecutionProps.DispatcherExecutionProps,
            executionsWorker,
            actionContainerDetails,
            executeOnDeploymentTarget,
            calamariCommandBuilder);
        
        var eventBasedCommandExecution = new EventBasedCalamariCommandExecution(new CommandExecutionId(), calamariExecution);
        return eventBasedCommandExecution;
    }
    
    /// <summary>
    /// The Calamari props are rebuilt from the dispatcher props on each call rather than stored.
    /// Start receives only the operation cancellation token, while Handle later receives the whole
    /// cancellation object.
    /// </summary>
    protected override async Task<ExecutionOutcome> StartInternal(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, IExecutionCancellation executionCancellation)
    {
        var dispatcherExecutionProps = newActionDispatcherExecutionProps.DispatcherExecutionProps;
        var props = GetCalamariExecutionProps(newActionDispatcherExecutionProps);
        return await CalamariExecution.Start(
            props,
            dispatcherExecutionProps.PlannedActionId,
            dispatcherExecutionProps.DeploymentTarget,
            executionCancellation.OperationCancellationToken);
    }

    protected override async Task<ExecutionOutcome> HandleInternal(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, IMessage message, IExecutionCancellation executionCancellation)
    {
        var dispatcherExecutionProps = newActionDispatcherExecutionProps.DispatcherExecutionProps;
        // Several actions can share the bus, so messages are filtered by action execution id
        // before they reach the inner execution.
        var shouldHandle = ShouldHandleMessage(message, dispatcherExecutionProps);
        
        if (shouldHandle)
        {
            var outcome = await CalamariExecution.Handle(
                GetCalamariExecutionProps(newActionDispatcherExecutionProps),
                message,
                dispatcherExecutionProps.PlannedActionId,
                newActionDispatcherExecutionProps.DispatcherExecutionProps.DeploymentTarget,
                executionCancellation);
            
            // The inner execution may record a failure even when its own outcome does not show it,
            // so the outcome is checked again here.
            return ProcessCalamariExecutionOutcome(outcome);
        }

        // A message meant for another action leaves all state untouched, and this execution keeps
        // reporting that it is still executing.
        return ExecutionOutcome.Executing();
    }

    /// <summary>
    /// The result can be read only after the inner execution reports both completed and not failed;
    /// either condition alone is enough to throw.
    /// </summary>
    public override ExecutionsActionResult GetActionResultOrThrow()
    {
        if (CalamariExecution.HasCompleted is false || CalamariExecution.HasFailed is true)
        {
            throw new InvalidExecutionStateException(
                "Attempting to access action handler result when calamari execution is not completed or has failed.");
        }
        
        // The result passes through two conversions: raw script result to
        // ScriptActionHandlerResult, then to the executions-level result.
        return MapFromActionHandlerResultToExecutionsActionResult.Map(ScriptActionHandlerResult.FromScriptResult(CalamariExecution.GetScriptResult()));
    }

    /// <summary>
    /// Routing example: a message carrying ActionExecutionId A, handled while the props hold B,
    /// returns false and is ignored. A broadcast message with no action id returns true. Any other
    /// message without the interface throws, so an unrouted message type shows up at once instead
    /// of being dropped.
    /// </summary>
    private bool ShouldHandleMessage(IMessage message, DispatcherExecutionProps dispatcherExecutionProps)
    {
        if (message is not ICanHaveActionExecutionId messageWithStepExecutionId)
        {
            if (message.IsExecutionsBroadcastMessage())
            {
                return true;
            }

            throw new InvalidOperationException($"This should not happen! {message.GetType().Name} must implement {nameof(ICanHaveActionExecutionId)} and have a {nameof(messageWithStepExecutionId.ActionExecutionId)}.");
        }

        return dispatcherExecutionProps.ActionExecutionId == messageWithStepExecutionId.ActionExecutionId;
    }

    /// <summary>
    /// Combines freshly created service-message props with the step props and the target manifest,
    /// so the props reflect the dispatcher props passed to the current call.
    /// </summary>
    private static CalamariExecutionProps GetCalamariExecutionProps(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps)
    {
        var serviceMessageProps = newActionDispatcherExecutionProps.CreateServiceMessageProps();

        var stepExecutionProps = newActionDispatcherExecutionProps.DispatcherExecutionProps.StepExecutionProps;

        return stepExecutionProps.GetCalamariExecutionProps(serviceMessageProps, newActionDispatcherExecutionProps.TargetManifest);
    }

    /// <summary>
    /// If the inner execution has failed, a Failed outcome carrying its error is aggregated with
    /// the outcome from Handle. This way the caller sees the failure even when Handle's own outcome
    /// looked normal; otherwise the outcome passes through unchanged.
    /// </summary>
    private ExecutionOutcome ProcessCalamariExecutionOutcome(ExecutionOutcome executionOutcome)
    {
        if (CalamariExecution.HasFailed is true)
        {
            return ExecutionOutcome.Aggregate(ExecutionOutcome.Failed(GetErrorFromCalamariOrThrow()), executionOutcome);
        }

        return executionOutcome;
    }

    /// <summary>
    /// A failed inner execution is expected to carry an error, so a missing one is treated as an
    /// invalid state and throws rather than producing a failure without a reason.
    /// </summary>
    private KnownExecutionError GetErrorFromCalamariOrThrow()
    {
        var error = CalamariExecution.GetError();

        if (error == null)
        {
            throw new InvalidExecutionStateException($"{nameof(CalamariExecution)}.{nameof(KnownExecutionError)} must not be null at this stage of the execution.");
        }

        return error;
    }

    private static CalamariExecution CreateCalamariExecution(
        DispatcherExecutionProps dispatcherExecutionProps,
        ExecutionsWorker executionsWorker,
        ActionContainerDetails actionContainerDetails,
        bool executeOnDeploymentTarget,
        ICalamariCommandBuilder calamariCommandBuilder)
    {
        // The command is built first because its files, tools, arguments and isolation settings
        // all feed the execution parameters below.
        var command = calamariCommandBuilder.Build();
        var machine = dispatcherExecutionProps.GetMachineToExecuteOnOrThrow(executeOnDeploymentTarget, executionsWorker);

        // The isolation level comes from the kind of machine, not from the command; the command
        // supplies only the mutex name and timeout.
        var isolationLevel = CalculateDefaultScriptIsolationLevel(machine);
        // The check must come before Cast, so that an unsupported file spec throws a clear
        // InvalidExecutionStateException instead of an InvalidCastException partway through the
        // cast.
        ThrowIfAllFilesAreNotScriptFileWithContent(command.Files);
        var concreteScriptFiles = command.Files.Cast<ScriptFileWithContent>().ToList();

        // Needs resilient step props for the process execution id and throws otherwise. Action
        // container details are replaced with null when the command asks to ignore them.
        var calamariExecution = CalamariExecution.Create(
            dispatcherExecutionProps.StepExecutionProps.GetResilientStepExecutionPropsOrThrow().ProcessExecutionId,
            dispatcherExecutionProps.StepExecutionId,
            dispatcherExecutionProps.MachineExecutionId,
            dispatcherExecutionProps.ActionExecutionId,
            machine,
            dispatcherExecutionProps.RootCorrelationId,
            new CalamariExecutionParameters(
                command.CalamariFlavour,
                command.Command,
                [..command.DeploymentTools.Select(z => z.Id)],
                command.CalamariPlatformConstraint,
                [..command.CalamariArguments.Select(x => new ArgumentV2(x.Name, x.Value))],
                concreteScriptFiles,
                command.ExtraVariables,
                command.IsolationMutexName,
                command.ShouldIgnoreActionContainerDetails ? null: actionContainerDetails,
                isolationLevel,
                command.IsolationMutexTimeout),
            dispatcherExecutionProps.TaskLogForActionAndTargetCorrelationId);

        return calamariExecution;
    }

    /// <summary>
    /// The order of the arms matters: a Kubernetes tentacle endpoint is matched first, so even a
    /// deployment target with that endpoint gets NoIsolation, not FullIsolation. Any other machine
    /// type throws.
    /// </summary>
    private static ScriptIsolationLevel CalculateDefaultScriptIsolationLevel(ExecutionsMachine machine)
    {
        var isolationLevel = machine switch
        {
            { Endpoint: ExecutionsKubernetesTentacleEndpoint } => ScriptIsolationLevel.NoIsolation,
            ExecutionsWorker => ScriptIsolationLevel.NoIsolation,
            ExecutionsDeploymentTarget => ScriptIsolationLevel.FullIsolation,
            _ => throw new InvalidExecutionStateException($"Machine of type {machine.GetType()} does not have a default isolation level.")
        };
            
        return isolationLevel;
    }

    /// <summary>
    /// All returns true for an empty sequence, so a command with no files passes the check and
    /// yields an empty file list.
    /// </summary>
    private static void ThrowIfAllFilesAreNotScriptFileWithContent(IEnumerable<IScriptFileSpec> scriptFileSpecs)
    {
        if (scriptFileSpecs.All(s => s is ScriptFileWithContent) is false)
        {
            throw new InvalidExecutionStateException("Only ScriptFileWithContent file type is currently supported!");
        }
    }
}
