/*
 * Runs one Calamari command for an action dispatch as an event-driven state machine around a
 * CalamariExecution. Create builds that execution from the action handler's command and the chosen
 * machine, StartInternal starts it, and HandleInternal routes each incoming service bus message to
 * the matching CalamariExecution.Handle overload. Apart from the timeout event, a message only
 * changes state when its ActionExecutionId matches the dispatcher's; any other message leaves the
 * outcome Executing with no messages. After most steps, ProcessCalamariExecutionOutcome turns the
 * execution's HasCompleted and HasFailed flags into a Complete, Executing or Failed outcome that
 * carries the messages the execution produced. GetActionResultOrThrow is only valid once the
 * execution has completed without failing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TentacleArtifactCollection;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution
{
    /// <summary>
    /// Shows the wrapped execution's completion and success flags in the debugger; evaluating it
    /// reads CalamariExecution, so it needs that property assigned.
    /// </summary>
    [DebuggerDisplay("HasCompleted: {CalamariExecution.HasCompleted}, HasSucceeded: {CalamariExecution.HasSucceeded}")]
    public class EventBasedCalamariCommandExecution : BaseCalamariCommandExecution
    {
        /// <summary>
        /// Leaves CalamariExecution unassigned, so every member below that reads it requires it to
        /// be set before it is called.
        /// </summary>
        EventBasedCalamariCommandExecution(CalamariCommandExecutionId id) : base(id)
        {
            // We have to create an EventBasedCalamariCommandExecution without the CalamariExecution when first
            // creating and saving the execution in the database so we have an execution id. Otherwise
            // messages could be processed before there is an execution to store them in.
            CalamariExecution = null!;
        }

        /// <summary>
        /// Used by Create, so an instance built there always holds a fully constructed
        /// CalamariExecution.
        /// </summary>
        EventBasedCalamariCommandExecution(CalamariCommandExecutionId id, CalamariExecution calamariExecution) : base(id)
        {
            CalamariExecution = calamariExecution;
        }

        /// <summary>
        /// The setter is private, and in this class only the two constructors assign it.
        /// </summary>
        public CalamariExecution CalamariExecution { get; private set; }

        /// <summary>
        /// Builds the CalamariExecution through Result.Create and converts the result to the base
        /// type. An error result is forwarded unchanged. A success is wrapped in a new instance
        /// with a fresh CalamariCommandExecutionId.
        /// </summary>
        public static Result<BaseCalamariCommandExecution> Create(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
            ExecutionsWorker executionsWorker,
            CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler actionHandler,
            ITaskLog taskLogForActionAndTarget,
            ActionContainerDetails actionContainerDetails,
            bool executeOnDeploymentTarget,
            IActionHandlerContext actionHandlerContext)
        {
            // Construction is passed as a lambda, so all the command building, machine selection
            // and validation in CreateCalamariExecution happen inside Result.Create.
            var calamariExecution = Result<CalamariExecution>.Create(() => CreateCalamariExecution(
                newActionDispatcherExecutionProps.DispatcherExecutionProps,
                actionHandler,
                taskLogForActionAndTarget,
                executionsWorker,
                newActionDispatcherExecutionProps.TargetManifest,
                actionContainerDetails,
                executeOnDeploymentTarget,
                actionHandlerContext)
            );

            if (calamariExecution.HasError)
            {
                // The error is passed on as is; no instance of this class is created for a failed
                // build.
                return Result<BaseCalamariCommandExecution>.CreateError(calamariExecution.Error);
            }

            return Result<BaseCalamariCommandExecution>.CreateSuccess(new EventBasedCalamariCommandExecution(new CalamariCommandExecutionId(), calamariExecution.Value));
        }

        protected override async Task<ExecutionOutcome> StartInternal(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, IExecutionCancellation executionCancellation)
        {
            // Only the operation cancellation token reaches the start path; the full cancellation
            // object is used later by the message handlers.
            return await StartCalamariExecution(newActionDispatcherExecutionProps, executionCancellation.OperationCancellationToken);
        }

        /// <summary>
        /// Dispatches on the runtime message type. Each handled case returns the outcome its
        /// handler derives, and unknown types fall through to Executing without touching state.
        /// </summary>
        protected override async Task<ExecutionOutcome> HandleInternal(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, NServiceBus.IMessage message, IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask;

            var dispatcherExecutionProps = newActionDispatcherExecutionProps.DispatcherExecutionProps;

            switch (message)
            {
                // Handle the events that caters for both the retry/non-retry flows.
                case ScriptStartedServiceBusEventV2 m:
                    // The handler lambda runs only when the message's ActionExecutionId equals
                    // this dispatcher's, so events for sibling actions sharing the bus do not
                    // advance this execution.
                    return HandleMessageOfInterestOrIgnore(m.ActionExecutionId, dispatcherExecutionProps, () => Handle(newActionDispatcherExecutionProps, m, executionCancellation));

                case ScriptStartingFailedServiceBusEvent m:
                    // This and the other failure events return Failed straight away, without
                    // checking HasCompleted; the error must be recorded by
                    // CalamariExecution.Handle first.
                    return HandleMessageOfInterestOrIgnore(m.ActionExecutionId, dispatcherExecutionProps, () => Handle(m));

                case VerifyStartScriptAtMostOnceWasSuccessfulCommand m:
                    // A command rather than an event, but it is filtered by ActionExecutionId the
                    // same way.
                    return HandleMessageOfInterestOrIgnore(m.ActionExecutionId, dispatcherExecutionProps, () => Handle(m));

                case ScriptStatusCheckedServiceBusEventV2 m:
                    return HandleMessageOfInterestOrIgnore(m.ActionExecutionId, dispatcherExecutionProps, () => Handle(newActionDispatcherExecutionProps, m, executionCancellation));

                case ArtifactsCollectedServiceBusEvent m:
                    return HandleMessageOfInterestOrIgnore(m.ActionExecutionId, dispatcherExecutionProps, () => Handle(newActionDispatcherExecutionProps, m, executionCancellation));

                case ArtifactsCollectionFailedServiceBusEvent m:
                    return HandleMessageOfInterestOrIgnore(m.ActionExecutionId, dispatcherExecutionProps, () => Handle(newActionDispatcherExecutionProps, m, executionCancellation));

                case ScriptStatusCheckFailedServiceBusEvent m:
                    return HandleMessageOfInterestOrIgnore(m.ActionExecutionId, dispatcherExecutionProps, () => Handle(m));

                case ScriptCompletedServiceBusEvent m:
                    return HandleMessageOfInterestOrIgnore(m.ActionExecutionId, dispatcherExecutionProps, () => Handle(newActionDispatcherExecutionProps, m, executionCancellation));

                case ScriptCompletionFailedServiceBusEvent m:
                    return HandleMessageOfInterestOrIgnore(m.ActionExecutionId, dispatcherExecutionProps, () => Handle(m));

                case ScriptCancellationAttemptedServiceBusEventV2 m:
                    return HandleMessageOfInterestOrIgnore(m.ActionExecutionId, dispatcherExecutionProps, () => Handle(newActionDispatcherExecutionProps, m, executionCancellation));

                case ScriptCancellationFailedServiceBusEvent m:
                    return HandleMessageOfInterestOrIgnore(m.ActionExecutionId, dispatcherExecutionProps, () => Handle(m));

                //The timeout is treated as a non-retry-able error.
                case ProcessExecutionTimedOutServiceBusEvent m:
                    // Not passed through HandleMessageOfInterestOrIgnore, so every timeout event
                    // reaching this execution is handled regardless of its action id.
                    return await HandleAsync(m, newActionDispatcherExecutionProps, executionCancellation);

                // Unhandled messages - these can apply to all patterns
                default:
                    // Unhandled types keep the execution running with nothing to send.
                    return ExecutionOutcome.Executing(Array.Empty<NServiceBus.IMessage>());
            }
        }

        /// <summary>
        /// Precondition: the execution has completed and has not failed. Otherwise this throws
        /// instead of returning a partial result.
        /// </summary>
        public override ExecutionsActionResult GetActionResultOrThrow()
        {
            if (!CalamariExecution.HasCompleted || CalamariExecution.HasFailed)
            {
                throw new InvalidOperationException("This should not happen! Attempting to access action handler result when calamari execution is not completed or has failed.");
            }
            
            // Takes the script result of the current script execution, wraps it as an action
            // handler result, then maps that into the executions model.
            var scriptActionHandlerResult = ScriptActionHandlerResult.FromScriptResult(CalamariExecution.CurrentScriptExecution.GetScriptResult());
            return MapFromActionHandlerResultToExecutionsActionResult.Map(scriptActionHandlerResult);
        }
        
        /// <summary>
        /// Example: the dispatcher's ActionExecutionId is A and the message carries B. The ids
        /// differ, so messageHandling is never invoked and Executing with an empty message array is
        /// returned. When the ids are equal, the handler's outcome is returned as is.
        /// </summary>
        static ExecutionOutcome HandleMessageOfInterestOrIgnore(ActionExecutionId actionExecutionId,
            DispatcherExecutionProps dispatcherExecutionProps,
            Func<ExecutionOutcome> messageHandling)
        {
            var isMessageForThisAction = dispatcherExecutionProps.ActionExecutionId == actionExecutionId;
            if (!isMessageForThisAction)
            {
                return ExecutionOutcome.Executing(Array.Empty<NServiceBus.IMessage>());
            }

            return messageHandling();
        }
        
        /// <summary>
        /// Passes the started event, deployment target and freshly built props to the execution.
        /// The outcome is then derived from its state, with the returned messages attached.
        /// </summary>
        ExecutionOutcome Handle(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
            ScriptStartedServiceBusEventV2 scriptStartedEvent,
            IExecutionCancellation executionCancellation)
        {
            var outputMessages = CalamariExecution.Handle(
                scriptStartedEvent,
                newActionDispatcherExecutionProps.DispatcherExecutionProps.DeploymentTarget,
                GetCalamariExecutionProps(newActionDispatcherExecutionProps),
                executionCancellation);

            return ProcessCalamariExecutionOutcome(outputMessages);
        }

        /// <summary>
        /// Same shape as the started-event handler. Whether the step finishes depends only on the
        /// execution's flags after the status check is applied.
        /// </summary>
        ExecutionOutcome Handle(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
            ScriptStatusCheckedServiceBusEventV2 scriptStatusCheckedServiceBusEvent,
            IExecutionCancellation executionCancellation)
        {
            var outputMessages = CalamariExecution.Handle(
                scriptStatusCheckedServiceBusEvent,
                newActionDispatcherExecutionProps.DispatcherExecutionProps.DeploymentTarget,
                GetCalamariExecutionProps(newActionDispatcherExecutionProps),
                executionCancellation);

            return ProcessCalamariExecutionOutcome(outputMessages);
        }

        /// <summary>
        /// Artifact collection results flow through the same state-derived outcome, so a
        /// collected-artifacts event can complete or fail the step.
        /// </summary>
        ExecutionOutcome Handle(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
            ArtifactsCollectedServiceBusEvent artifactsCollectedServiceBusEvent,
            IExecutionCancellation executionCancellation)
        {
            var outputMessages = CalamariExecution.Handle(
                artifactsCollectedServiceBusEvent,
                newActionDispatcherExecutionProps.DispatcherExecutionProps.DeploymentTarget,
                GetCalamariExecutionProps(newActionDispatcherExecutionProps),
                executionCancellation);

            return ProcessCalamariExecutionOutcome(outputMessages);
        }

        /// <summary>
        /// A collection failure is not turned into Failed here. The outcome is Failed only if
        /// CalamariExecution itself marks the execution as failed.
        /// </summary>
        ExecutionOutcome Handle(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
            ArtifactsCollectionFailedServiceBusEvent artifactsCollectionFailedServiceBusEvent,
            IExecutionCancellation executionCancellation)
        {
            var outputMessages = CalamariExecution.Handle(
                artifactsCollectionFailedServiceBusEvent,
                newActionDispatcherExecutionProps.DispatcherExecutionProps.DeploymentTarget,
                GetCalamariExecutionProps(newActionDispatcherExecutionProps),
                executionCancellation);

            return ProcessCalamariExecutionOutcome(outputMessages);
        }

        ExecutionOutcome Handle(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
            ScriptCompletedServiceBusEvent scriptCompletedServiceBusEvent,
            IExecutionCancellation executionCancellation)
        {
            var dispatcherExecutionProps = newActionDispatcherExecutionProps.DispatcherExecutionProps;

            // This overload takes the execution props before the deployment target, unlike the
            // other overloads called in this class.
            var outputMessages = CalamariExecution.Handle(
                scriptCompletedServiceBusEvent,
                GetCalamariExecutionProps(newActionDispatcherExecutionProps),
                dispatcherExecutionProps.DeploymentTarget,
                executionCancellation);

            return ProcessCalamariExecutionOutcome(outputMessages);
        }
        
        ExecutionOutcome Handle(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, ScriptCancellationAttemptedServiceBusEventV2 scriptCancellationAttemptedEvent, IExecutionCancellation executionCancellation)
        {
            // A cancellation attempt may leave the execution incomplete, in which case the outcome
            // stays Executing with the returned messages.
            var outputMessages = CalamariExecution.Handle(
                scriptCancellationAttemptedEvent,
                newActionDispatcherExecutionProps.DispatcherExecutionProps.DeploymentTarget,
                GetCalamariExecutionProps(newActionDispatcherExecutionProps),
                executionCancellation);

            return ProcessCalamariExecutionOutcome(outputMessages);
        }

        ExecutionOutcome Handle(ScriptStartingFailedServiceBusEvent scriptStartingFailedEvent)
        {
            // Anything this call might return is not used; the outcome carries no messages.
            CalamariExecution.Handle(scriptStartingFailedEvent);

            // Throws if the preceding Handle call recorded no error on the execution.
            return ExecutionOutcome.Failed(GetErrorFromCalamariOrThrow(), Array.Empty<NServiceBus.IMessage>());
        }

        ExecutionOutcome Handle(VerifyStartScriptAtMostOnceWasSuccessfulCommand verifyStartScriptAtMostOnceWasSuccessfulCommand)
        {
            CalamariExecution.Handle(verifyStartScriptAtMostOnceWasSuccessfulCommand);
            // No messages come from this command, so the outcome is decided purely by the
            // execution's flags. An incomplete execution yields Executing with an empty array.
            return ProcessCalamariExecutionOutcome(Array.Empty<NServiceBus.IMessage>());
        }

        ExecutionOutcome Handle(ScriptStatusCheckFailedServiceBusEvent scriptStatusCheckFailedServiceBusEvent)
        {
            // The messages returned here are kept, unlike in the other failure handlers.
            var calamariExecutionMessages = CalamariExecution.Handle(scriptStatusCheckFailedServiceBusEvent);

            // Starts from a Failed outcome with no messages and adds the execution's messages, so
            // they travel with the failure.
            return ExecutionOutcome.CreateFromExecutionOutcome(ExecutionOutcome.Failed(GetErrorFromCalamariOrThrow(), Array.Empty<NServiceBus.IMessage>()), calamariExecutionMessages.ToArray());
        }

        ExecutionOutcome Handle(ScriptCompletionFailedServiceBusEvent tentacleWorkspaceCleanUpFailedServiceBusEvent)
        {
            // The outcome is Failed with no messages, whatever state the execution reports
            // afterwards.
            CalamariExecution.Handle(tentacleWorkspaceCleanUpFailedServiceBusEvent);

            return ExecutionOutcome.Failed(GetErrorFromCalamariOrThrow(), Array.Empty<NServiceBus.IMessage>());
        }

        ExecutionOutcome Handle(ScriptCancellationFailedServiceBusEvent scriptCancellationFailedServiceBusEvent)
        {
            CalamariExecution.Handle(scriptCancellationFailedServiceBusEvent);

            // A failed cancellation fails the step; GetErrorFromCalamariOrThrow requires an error
            // to be recorded by the Handle call above.
            return ExecutionOutcome.Failed(GetErrorFromCalamariOrThrow(), Array.Empty<NServiceBus.IMessage>());
        }

        async Task<ExecutionOutcome> HandleAsync(ProcessExecutionTimedOutServiceBusEvent processExecutionTimedOutServiceBusEvent,
            NewActionDispatcherExecutionProps dispatcherExecutionProps, IExecutionCancellation executionCancellation)
        {
            // The props are built before the toggle check because the toggle is read from their
            // ExecutionFeatureToggles.
            var calamariExecutionProps = GetCalamariExecutionProps(dispatcherExecutionProps);
            // The toggle is evaluated on every timeout event, honouring the operation cancellation
            // token.
            var terminateProcessFeatureToggleIsEnabled = await calamariExecutionProps.ExecutionFeatureToggles.TerminateUnresponsiveProcessExecutionsFeatureToggle.IsEnabled(executionCancellation.OperationCancellationToken);

            // We only support escalation with this pattern, because we're providing the same guarantees as EventSignalOnly,
            // with the addition of having the ability to terminate.
            if (terminateProcessFeatureToggleIsEnabled)
            {
                // Only reached with the toggle on. When it is off, the timeout leaves the
                // execution untouched and the step keeps running.
                await CalamariExecution.HandleAsync(processExecutionTimedOutServiceBusEvent, calamariExecutionProps, executionCancellation);
                // Only a failure is reported. If the execution completed successfully while
                // handling the timeout, this method still returns Executing; a timeout never
                // yields Complete here.
                if (CalamariExecution.HasFailed)
                {
                    return ExecutionOutcome.Failed(GetErrorFromCalamariOrThrow(), Array.Empty<NServiceBus.IMessage>());
                }
            }

            return ExecutionOutcome.Executing(Array.Empty<NServiceBus.IMessage>());
        }

        async Task<ExecutionOutcome> StartCalamariExecution(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, CancellationToken cancellationToken)
        {
            var dispatcherExecutionProps = newActionDispatcherExecutionProps.DispatcherExecutionProps;

            // Materialised once so the same array is inspected and attached to whichever outcome
            // is chosen.
            var startCalamariExecutionMessages = (await CalamariExecution.Start(
                    GetCalamariExecutionProps(newActionDispatcherExecutionProps),
                    dispatcherExecutionProps.PlannedActionId,
                    dispatcherExecutionProps.DeploymentTarget,
                    cancellationToken))
                .ToArray();

            // The outcome follows the state of the Calamari execution, so an empty start result
            // only completes the step once the execution has actually completed; the messages are
            // dispatched either way.
            return ProcessCalamariExecutionOutcome(startCalamariExecutionMessages);
        }

        /// <summary>
        /// Rebuilt on each call from the dispatch props. It combines the resilient step props'
        /// service message converter provider, the action command and the target manifest, then
        /// asks the step props for the Calamari execution props.
        /// </summary>
        static CalamariExecutionProps GetCalamariExecutionProps(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps)
        {
            var serviceMessageProps =
                new ServiceMessageProps(
                    newActionDispatcherExecutionProps
                        .DispatcherExecutionProps
                        .StepExecutionProps
                        .GetResilientStepExecutionPropsOrThrow()
                        .ServicesResolvedFromContainer
                        .ServiceMessageConverterProvider,
                    newActionDispatcherExecutionProps.DispatcherExecutionProps.ActionCommand,
                    newActionDispatcherExecutionProps.TargetManifest);
            // The target manifest is passed both inside ServiceMessageProps and directly to
            // GetCalamariExecutionProps.
            return newActionDispatcherExecutionProps.DispatcherExecutionProps.StepExecutionProps.GetCalamariExecutionProps(serviceMessageProps, newActionDispatcherExecutionProps.TargetManifest);
        }

        /// <summary>
        /// Precedence: not completed gives Executing; completed and failed gives Failed with the
        /// recorded error; otherwise Complete. The same messages ride along in every case, so
        /// nothing produced by the execution is dropped.
        /// </summary>
        ExecutionOutcome ProcessCalamariExecutionOutcome(IEnumerable<NServiceBus.IMessage> calamariExecutionMessages)
        {
            // Enumerated once, so a lazy sequence from the execution is not re-evaluated for each
            // possible outcome.
            var messages = calamariExecutionMessages.ToArray();

            var processOutcome = ExecutionOutcome.Complete(messages);

            // HasCompleted is checked before HasFailed. An execution flagged failed but not
            // completed still reports Executing here.
            if (!CalamariExecution.HasCompleted)
            {
                processOutcome = ExecutionOutcome.Executing(messages);
            }
            else if (CalamariExecution.HasFailed)
            {
                processOutcome = ExecutionOutcome.Failed(GetErrorFromCalamariOrThrow(), messages);
            }

            return processOutcome;
        }

        KnownExecutionError GetErrorFromCalamariOrThrow()
        {
            // Failure paths depend on this returning a non-null error. A null error means the
            // execution reached a failure outcome without recording why, which is treated as an
            // invariant violation.
            var error = CalamariExecution.GetError();
            if (error == null)
            {
                throw new InvalidOperationException("This should not happen! CalamariExecution.KnownExecutionError must not be null at this stage of the execution.");
            }

            return error;
        }

        /// <summary>
        /// Asks the action handler for its command, then extracts a Calamari command with a
        /// visitor. It picks the machine, derives a default isolation level and checks the file
        /// specs. Everything is then packed into CalamariExecutionParameters together with the ids
        /// taken from the dispatch props.
        /// </summary>
        static CalamariExecution CreateCalamariExecution(
            DispatcherExecutionProps dispatcherExecutionProps, CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler handler, ITaskLog taskLogForActionAndTarget,
            ExecutionsWorker executionsWorker, TargetManifest targetManifest, ActionContainerDetails actionContainerDetails, bool executeOnDeploymentTarget, IActionHandlerContext actionHandlerContext)
        {
            // Once ActionHandler's are split out into their own services and we access through a message
            // instead of directly, the CalamariArguments will need to change to a message contract
            // so provide the ability to also set the CalamariCommand itself, which will be a message contract
            var actionHandlerCommand = handler.GetCommand(actionHandlerContext, taskLogForActionAndTarget);
            // The visitor only sets CalamariCommand when the handler's command is a Calamari
            // command. Any other command type leaves it null and is rejected below.
            var calamariCommandBuilderVisitor = new CalamariCommandBuilderVisitor();
            actionHandlerCommand.Accept(calamariCommandBuilderVisitor);

            var calamariCommand = calamariCommandBuilderVisitor.CalamariCommand;

            if (calamariCommand == null)
            {
                throw new NotSupportedException("CalamariCommand is null, unable to execute command");
            }

            // Chosen before the isolation level is calculated because the level depends on the
            // machine type and endpoint.
            var machineToExecuteOn = GetMachineToExecuteOnOrThrow(dispatcherExecutionProps, executeOnDeploymentTarget, executionsWorker);

            var defaultScriptIsolationLevel = CalculateDefaultScriptIsolationLevel(machineToExecuteOn);

            // Validated first so the Cast below cannot fail partway with an InvalidCastException;
            // a mixed list is rejected with a clear message instead.
            ThrowIfAllFilesAreNotScriptFileWithContent(calamariCommand.Files);
            var scriptFileSpecs = calamariCommand.Files.Cast<ScriptFileWithContent>().ToList();

            // ProcessExecutionId comes from the resilient step props, so this also requires
            // resilient step execution props.
            return CalamariExecution.Create(
                dispatcherExecutionProps.StepExecutionProps.GetResilientStepExecutionPropsOrThrow().ProcessExecutionId,
                dispatcherExecutionProps.StepExecutionId,
                dispatcherExecutionProps.MachineExecutionId,
                dispatcherExecutionProps.ActionExecutionId,
                machineToExecuteOn,
                dispatcherExecutionProps.RootCorrelationId,
                new CalamariExecutionParameters(
                    calamariCommand.CalamariFlavour,
                    calamariCommand.Command,
                    calamariCommand.DeploymentTools.Select(z => z.Id).ToList(),
                    calamariCommand.CalamariPlatformConstraint,
                    calamariCommand.CalamariArguments.Select(x => new ArgumentV2(x.Name, x.Value)).ToList(),
                    scriptFileSpecs,
                    calamariCommand.ExtraVariables,
                    calamariCommand.IsolationMutexName,
                    calamariCommand.ShouldIgnoreActionContainerDetails ? null : actionContainerDetails,
                    defaultScriptIsolationLevel,
                    calamariCommand.IsolationMutexTimeout),
                dispatcherExecutionProps.TaskLogForActionAndTargetCorrelationId);
        }

        /// <summary>
        /// The endpoint is checked before the machine type. A deployment target with a Kubernetes
        /// tentacle endpoint therefore gets NoIsolation, not FullIsolation. Other workers get
        /// NoIsolation, other deployment targets FullIsolation, and any other machine type throws.
        /// </summary>
        static ScriptIsolationLevel CalculateDefaultScriptIsolationLevel(ExecutionsMachine machine)
        {
            switch (machine.Endpoint)
            {
                case (ExecutionsKubernetesTentacleEndpoint _):
                    return ScriptIsolationLevel.NoIsolation;
            }

            if (machine is ExecutionsWorker)
            {
                return ScriptIsolationLevel.NoIsolation;
            }

            if (machine is ExecutionsDeploymentTarget)
            {
                return ScriptIsolationLevel.FullIsolation;
            }

            // Reached only for machine types that are neither workers nor deployment targets and
            // lack a Kubernetes tentacle endpoint.
            throw new Exception($"Machine of type {machine.GetType()} does not have a default isolation level.");
        }

        static ExecutionsMachine GetMachineToExecuteOnOrThrow(DispatcherExecutionProps dispatcherExecutionProps, bool executeOnDeploymentTarget, ExecutionsWorker executionsWorker)
        {
            // Example: when executeOnDeploymentTarget is false, the worker is used even if a
            // deployment target is set. When it is true, the deployment target is used and the
            // worker is ignored.
            var machine = executeOnDeploymentTarget ? (ExecutionsMachine)dispatcherExecutionProps.DeploymentTarget : executionsWorker;

            // Covers a missing deployment target as well as a missing worker, depending on which
            // one the flag selected.
            if (machine is null)
            {
                throw new InvalidOperationException("This should not happen! We must have either deployment target or worker at this stage of the execution");
            }

            return machine;
        }

        /// <summary>
        /// All returns true on an empty sequence, so a command with no files passes and yields an
        /// empty script file list.
        /// </summary>
        static void ThrowIfAllFilesAreNotScriptFileWithContent(IEnumerable<IScriptFileSpec> scriptFileSpecs)
        {
            if (scriptFileSpecs.All(s => s is ScriptFileWithContent))
            {
                return;
            }

            throw new InvalidOperationException("This should not happen! Only ScriptFileWithContent file type is currently supported!");
        }
    }
}
