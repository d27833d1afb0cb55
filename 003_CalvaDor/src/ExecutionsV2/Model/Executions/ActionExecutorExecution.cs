/*
 * Runs one deployment action through an executor as two stages in sequence: a command execution
 * built from the action handler, then a script output action execution that processes the script
 * output actions the command reported. Create builds both stages, choosing the kind of command
 * execution from the command builder's runtime type. Start begins the command stage, and Handle
 * passes each later bus message to whichever stage has not yet completed. Once the command
 * finishes without error, its output variables are counted into step metrics and stored, and the
 * second stage starts. When both stages are done, the handler result is judged, including a target
 * discovery check, and cancellation and known-error handling may replace the outcome.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Diagnostics;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.ExecutionsV2.ServiceMessages;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.Targets.Tasks;
using Octopus.Shared;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public partial class ActionExecutorExecution
    {
        /// <summary>
        /// Script output action names that count as a created deployment target. NoTargetsFound
        /// matches them by exact, case-sensitive string equality, so any other spelling is treated
        /// as no target found.
        /// </summary>
        private static readonly string[] SupportedTargetDiscoveryTypes = [
            "createStepPackageTarget",
            "create-azureservicefabrictarget",
            "create-azurecloudservicetarget",
            "create-azurewebapptarget",
            "create-kubernetestarget"];

        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        public partial class Specification
        {
            /// <summary>
            /// Immutable description of where and how the action runs: location, deployment target,
            /// worker, package-worker flag and container details. The constructor only stores its
            /// arguments and does no validation.
            /// </summary>
            public Specification(ExecutionLocation executionLocation, MachineId executionsDeploymentTargetId, ExecutionsWorker executionsWorker, bool isUsingPackageWorker, ActionContainerDetails actionContainerDetails)
            {
                ExecutionLocation = executionLocation;
                ExecutionsDeploymentTargetId = executionsDeploymentTargetId;
                ExecutionsWorker = executionsWorker;
                IsUsingPackageWorker = isUsingPackageWorker;
                ActionContainerDetails = actionContainerDetails;
            }

            public ExecutionLocation ExecutionLocation { get; }
            public MachineId ExecutionsDeploymentTargetId { get; }
            public ExecutionsWorker ExecutionsWorker { get; }
            public bool IsUsingPackageWorker { get; }
            public ActionContainerDetails ActionContainerDetails { get; }
        }

        /// <summary>
        /// Where the action's command runs: on the deployment target itself, on a leased worker, or
        /// on the built-in worker.
        /// </summary>
        public enum ExecutionLocation
        {
            OnDeploymentTarget,
            OnLeasedWorker,
            OnBuiltInWorker
        }

        /// <summary>
        /// Leaves CommandExecution and ScriptOutputActionExecution null. Start and Handle
        /// dereference both with the null-forgiving operator, so an instance built through this
        /// constructor needs them set before either method is called.
        /// </summary>
        private ActionExecutorExecution(
            ActionExecutorExecutionId id,
            string actionHandlerName,
            string? actionExecutorTargetName)
        {
            Id = id;
            ActionHandlerName = actionHandlerName;
            ActionExecutorTargetName = actionExecutorTargetName;
        }

        /// <summary>
        /// Used by Create to build a fully populated instance with both stages present.
        /// </summary>
        protected ActionExecutorExecution(
            ActionExecutorExecutionId id,
            string actionHandlerName,
            BaseCommandExecution? commandExecution,
            BaseScriptOutputActionExecution? scriptOutputActionExecution,
            string? actionExecutorTargetName)
        {
            Id = id;
            ActionHandlerName = actionHandlerName;
            CommandExecution = commandExecution;
            ScriptOutputActionExecution = scriptOutputActionExecution;
            ActionExecutorTargetName = actionExecutorTargetName;
        }
        
        public ActionExecutorExecutionId Id { get; private set; }
        
        public byte[]? DataVersion { get; private set; }
        
        public string ActionHandlerName { get; private set; }

        /// <summary>
        /// First stage. Handle keeps sending messages here until it reports IsCompleted; its action
        /// result feeds output variables, metrics and the final success judgement.
        /// </summary>
        public BaseCommandExecution? CommandExecution { get; private set; }
        
        /// <summary>
        /// Second stage. ProgressFromCommandExecution starts it only after the command finished
        /// without error and its output variables were stored without error.
        /// </summary>
        public BaseScriptOutputActionExecution? ScriptOutputActionExecution { get; private set; }
        
        /// <summary>
        /// The executor's target name, copied in Create and passed to the package-path diagnostics
        /// logged by Start.
        /// </summary>
        public string? ActionExecutorTargetName { get; private set; }

        /// <summary>
        /// Builds the execution in three steps: get the command from the action handler, wrap it in
        /// a command execution, then create the script output stage from the step's factory. The
        /// first failing step returns its error, and later steps do not run. Each successful call
        /// gets a fresh ActionExecutorExecutionId.
        /// </summary>
        public static async Task<Result<ActionExecutorExecution>> Create(
            NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
            ExecutionsWorker executionsWorker,
            IActionHandler actionHandler,
            ActionContainerDetails actionContainerDetails,
            bool executeOnDeploymentTarget,
            IActionHandlerContext actionHandlerContext,
            IExecutor actionExecutor,
            IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher,
            CancellationToken cancellationToken)
        {
            var stepExecutionProps = newActionDispatcherExecutionProps.DispatcherExecutionProps.StepExecutionProps;

            // GetCommand is run through Result.Create, so its outcome reaches the caller as a
            // Result instead of being handled here.
            var commandBuilderResult = Result<IActionHandlerCommand>.Create(() =>
                actionHandler.GetCommand(actionHandlerContext, newActionDispatcherExecutionProps.DispatcherExecutionProps.TaskLogForActionAndTarget));
            if (commandBuilderResult.HasError)
                return Result<ActionExecutorExecution>.CreateError(commandBuilderResult.Error);

            var commandExecutionResult = await CreateCommandExecution(newActionDispatcherExecutionProps, commandBuilderResult.Value, executionsWorker, actionContainerDetails, executeOnDeploymentTarget, actionExecutor, deploymentServiceMessagesPublisher, cancellationToken);
            if (commandExecutionResult.HasError)
                return Result<ActionExecutorExecution>.CreateError(commandExecutionResult.Error);

            // Created only after both earlier steps succeeded, so a failed command build never
            // calls the factory.
            var scriptOutputActionExecution = stepExecutionProps
                .ScriptOutputActionExecutionFactory
                .Create();
            
            return Result<ActionExecutorExecution>.CreateSuccess(new ActionExecutorExecution(
                new ActionExecutorExecutionId(),
                actionHandler.Name,
                commandExecutionResult.Value,
                scriptOutputActionExecution,
                actionExecutor.TargetName));
        }

        /// <summary>
        /// Chooses the command execution. The offline-drop path is checked first, and the type
        /// switch handles everything else. Switch cases are tried top to bottom, so a builder that
        /// implements more than one interface gets the first matching case; one that is both a
        /// Calamari and a script builder becomes a Calamari execution.
        /// </summary>
        static async Task<Result<BaseCommandExecution>> CreateCommandExecution(
            NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
            IActionHandlerCommand commandBuilder,
            ExecutionsWorker executionsWorker,
            ActionContainerDetails actionContainerDetails,
            bool executeOnDeploymentTarget,
            IExecutor actionExecutor,
            IDeploymentServiceMessagesPublisher deploymentServiceMessagesPublisher,
            CancellationToken cancellationToken)
        {
            // The toggle is awaited on every call, even when the other offline-drop conditions
            // below would be false.
            var useCommonOfflineDropFeatureToggle = await newActionDispatcherExecutionProps
                .DispatcherExecutionProps.StepExecutionProps.ExecutionFeatureToggles.UseCommonOfflineDropFeatureToggle.IsEnabled(cancellationToken);

            var executionsDeploymentTarget = newActionDispatcherExecutionProps.DispatcherExecutionProps.DeploymentTarget;
            
            var commandExecutionFactory = newActionDispatcherExecutionProps.DispatcherExecutionProps.StepExecutionProps.CommandExecutionFactory;
            
            // All three conditions are required. A null deployment target makes the pattern test
            // false. With the toggle off, an offline-drop endpoint falls through to the regular
            // switch.
            if (useCommonOfflineDropFeatureToggle && executeOnDeploymentTarget && executionsDeploymentTarget?.Endpoint is ExecutionsOfflineDropEndpoint)
            {
                return CreateOfflineDropCommandExecution(newActionDispatcherExecutionProps, commandBuilder);
            }

            switch (commandBuilder)
            {
                // A matched builder is passed on to the step's command execution factory together
                // with the worker, container details and executor. The raw shell factory call is
                // the one that gets no container details.
                case ICalamariCommandBuilder calamariCommandBuilder:
                    return Result<BaseCommandExecution>.CreateSuccess(commandExecutionFactory.CreateCalamariCommandExecution(
                        newActionDispatcherExecutionProps,
                        calamariCommandBuilder,
                        executionsWorker,
                        actionContainerDetails,
                        executeOnDeploymentTarget,
                        actionExecutor,
                        deploymentServiceMessagesPublisher));
                case IRawShellCommandBuilder rawShellCommandBuilder:
                    return Result<BaseCommandExecution>.CreateSuccess(commandExecutionFactory.CreateRawShellCommandExecution(
                        newActionDispatcherExecutionProps,
                        rawShellCommandBuilder,
                        executionsWorker,
                        executeOnDeploymentTarget,
                        actionExecutor,
                        deploymentServiceMessagesPublisher));
                case IScriptCommandBuilder scriptCommandBuilder:
                    return Result<BaseCommandExecution>.CreateSuccess(commandExecutionFactory.CreateScriptCommandExecution(
                        newActionDispatcherExecutionProps,
                        scriptCommandBuilder,
                        executionsWorker,
                        actionContainerDetails,
                        executeOnDeploymentTarget,
                        actionExecutor,
                        deploymentServiceMessagesPublisher));
                case ICustomActionCommand customActionCommandBuilder:
                    return Result<BaseCommandExecution>.CreateSuccess(commandExecutionFactory.CreateCustomActionCommandExecution(
                        newActionDispatcherExecutionProps,
                        customActionCommandBuilder,
                        executionsWorker,
                        actionContainerDetails,
                        executeOnDeploymentTarget,
                        actionExecutor,
                        deploymentServiceMessagesPublisher));
                // A no-op command needs no props, so the factory gets no arguments.
                case INoOpActionCommand:
                    return Result<BaseCommandExecution>.CreateSuccess(commandExecutionFactory.CreateNoOpActionCommandExecution());
                // Throws instead of returning an error Result, so an unrecognized builder type
                // reaches Create's caller as an exception, not as a failed outcome.
                default:
                    // Do not want to catch this exception and should be handled within the caller.
                    // For ex action handler not available
                    throw new InvalidExecutionStateException("Cannot create event based command execution for command builder of type " + commandBuilder.GetType().FullName);
            }
        }
        
        /// <summary>
        /// Offline-drop endpoints accept only Calamari commands. Raw shell builders are tested
        /// first so they get a specific message, and every other non-Calamari builder gets the
        /// generic unsupported-type error.
        /// </summary>
        static Result<BaseCommandExecution> CreateOfflineDropCommandExecution(
            NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
            IActionHandlerCommand commandBuilder)
        {
            if (commandBuilder is IRawShellCommandBuilder)
            {
                return Result<BaseCommandExecution>.CreateError(
                    KnownExecutionError.CreateGeneralError("Cannot run raw scripts on offline-drop endpoints"));
            }

            if (commandBuilder is not ICalamariCommandBuilder calamariCommandBuilder)
                return Result<BaseCommandExecution>.CreateError(KnownExecutionError.CreateGeneralError("Unsupported command type for offline-drop endpoint."));

            return Result<BaseCommandExecution>.CreateSuccess(
                OfflineDropCommandExecution.Create(newActionDispatcherExecutionProps, calamariCommandBuilder)
            );
        }

        /// <summary>
        /// Logs the expected package paths, starts the command stage, and then progresses the
        /// outcome. If the command completes within this call, the script output stage starts
        /// before Start returns.
        /// </summary>
        public virtual async Task<ExecutionOutcome> Start(
            NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
            IExecutionCancellation executionCancellation)
        {
            LogDiagnosticsForPackagePaths(newActionDispatcherExecutionProps);

            var commandExecutionOutcome = await CommandExecution!.Start(newActionDispatcherExecutionProps, executionCancellation);

            return await ProgressFromCommandExecution(commandExecutionOutcome, newActionDispatcherExecutionProps, executionCancellation);
        }

        /// <summary>
        /// Package steps only. It makes two verbose-logging calls with the same manifest, target,
        /// executor name and logger: one for paths from the deployment manifest and one for paths
        /// from the target manifest.
        /// </summary>
        void LogDiagnosticsForPackagePaths(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps)
        {
            //Verbose log out what files the action expects to exist
            var actionCommand = newActionDispatcherExecutionProps.DispatcherExecutionProps.ActionCommand;
            if (actionCommand.Action.IsPackageStep)
            {
                actionCommand.VerboseLogPathsForPackagesReferencedByActionFromDeploymentManifest(
                    newActionDispatcherExecutionProps.TargetManifest,
                    newActionDispatcherExecutionProps.DispatcherExecutionProps.DeploymentTarget,
                    ActionExecutorTargetName,
                    newActionDispatcherExecutionProps.DispatcherExecutionProps.StepExecutionProps.Logger);

                actionCommand.VerboseLogPathsForPackagesReferencedByActionFromTargetManifest(
                    newActionDispatcherExecutionProps.TargetManifest,
                    newActionDispatcherExecutionProps.DispatcherExecutionProps.DeploymentTarget,
                    ActionExecutorTargetName,
                    newActionDispatcherExecutionProps.DispatcherExecutionProps.StepExecutionProps.Logger);
            }
        }

        /// <summary>
        /// Passes the message to the command stage until it completes, then to the script output
        /// stage. If both stages are already complete, it throws InvalidOperationException, since
        /// there is nothing left to progress.
        /// </summary>
        public virtual async Task<ExecutionOutcome> Handle(
            NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
            NServiceBus.IMessage message,
            IExecutionCancellation executionCancellation)
        {
            if (!CommandExecution!.IsCompleted)
            {
                var commandExecutionOutcome = await CommandExecution.Handle(newActionDispatcherExecutionProps, message, executionCancellation);

                return await ProgressFromCommandExecution(commandExecutionOutcome, newActionDispatcherExecutionProps, executionCancellation);
            }
            else if (!ScriptOutputActionExecution!.IsCompleted)
            {
                // The script output props are rebuilt on every message from the command's stored
                // action result.
                var scriptOutputActionExecutionOutcome = await ScriptOutputActionExecution.Handle(
                    GetScriptOutputActionExecutionProps(newActionDispatcherExecutionProps),
                    message,
                    executionCancellation);

                return await ProgressFromScriptOutputActionExecution(scriptOutputActionExecutionOutcome, newActionDispatcherExecutionProps, executionCancellation);
            }
            else
            {
                throw new InvalidOperationException("This should not happen! We try to progress but both command execution and script output action execution have been completed");
            }
        }

        /// <summary>
        /// An outcome that is still executing or has an error is finalized straight away. Otherwise
        /// the command's result is used to record metrics, store output variables and start the
        /// script output stage, and the combined outcome is progressed further.
        /// </summary>
        async Task<ExecutionOutcome> ProgressFromCommandExecution(
            ExecutionOutcome commandExecutionOutcome,
            NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
            IExecutionCancellation executionCancellation)
        {
            if (commandExecutionOutcome.Status is ExecutionStatus.Executing
                || commandExecutionOutcome.HasError)
            {
                return GetFinalResultAndSetState(commandExecutionOutcome, executionCancellation);
            }

            // Read only after the status is neither executing nor in error, so the command is
            // expected to have produced its result.
            var actionHandlerResult = CommandExecution!.GetActionResultOrThrow();

            var outputVariables = actionHandlerResult.OutputVariables.Values.ToArray();

            var dispatcherExecutionProps = newActionDispatcherExecutionProps.DispatcherExecutionProps;
            var stepExecutionProps = dispatcherExecutionProps.StepExecutionProps;

            var outputVariablesCount = outputVariables.Length;
            // Total length of all variable values, with a null value counted as zero. For example,
            // values "abc" and null give a count of 2 and a total size of 3.
            var outputVariablesTotalSize = outputVariables.Sum(v => v.Value?.Length ?? 0);

            // The null-conditional call means nothing is recorded when GetStep returns null for
            // this step.
            stepExecutionProps.ExecutionMetrics.GetStep(newActionDispatcherExecutionProps.DispatcherExecutionProps.StepExecutionId)?.AddVariables(outputVariablesCount, outputVariablesTotalSize);

            var storeVariablesException = dispatcherExecutionProps.ActionCommand
                .StoreOutputVariables(
                    outputVariables,
                    stepExecutionProps.TagTesterFactory,
                    dispatcherExecutionProps.TaskLogForActionAndTarget,
                    dispatcherExecutionProps.DeploymentTarget);

            // A storage failure is returned directly as a failed outcome. It does not pass through
            // GetFinalResultAndSetState, so no cancellation check or controlled-failure wrapping
            // is applied to it.
            if (storeVariablesException is not null)
            {
                return ExecutionOutcome.Failed(KnownExecutionError.Create(storeVariablesException));
            }

            // The script output stage starts within the same call, so a command that finishes on
            // Start or on a single message moves directly into the second stage.
            var scriptOutputActionExecutionOutcome =
                await ScriptOutputActionExecution!.Start(
                    GetScriptOutputActionExecutionProps(newActionDispatcherExecutionProps),
                    executionCancellation);

            // Combines the command outcome with the script output outcome before the script-output
            // progression step.
            var aggregatedOutcome = ExecutionOutcome.Aggregate(
                commandExecutionOutcome,
                scriptOutputActionExecutionOutcome);
            
            return await ProgressFromScriptOutputActionExecution(aggregatedOutcome, newActionDispatcherExecutionProps, executionCancellation);
        }

        /// <summary>
        /// Called from Handle with the script output stage's own outcome, and from
        /// ProgressFromCommandExecution with the combined outcome. An executing or failed outcome
        /// is finalized as is. Otherwise the command's handler result decides success, and that
        /// verdict is combined with the script output outcome.
        /// </summary>
        async Task<ExecutionOutcome> ProgressFromScriptOutputActionExecution(
            ExecutionOutcome scriptOutputActionExecutionOutcome,
            NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
            IExecutionCancellation executionCancellation)
        {
            if (scriptOutputActionExecutionOutcome.Status is ExecutionStatus.Executing)
            {
                return GetFinalResultAndSetState(scriptOutputActionExecutionOutcome, executionCancellation);
            }

            if (scriptOutputActionExecutionOutcome.HasError)
            {
                return GetFinalResultAndSetState(scriptOutputActionExecutionOutcome, executionCancellation);
            }

            var finalExecutionOutcome = await SinceOutputActionCommandSucceededReturnOutcomeFromCommandExecution(newActionDispatcherExecutionProps, executionCancellation);

            var finalAggregatedOutcome = ExecutionOutcome.Aggregate(
                finalExecutionOutcome,
                scriptOutputActionExecutionOutcome);

            return finalAggregatedOutcome;
        }

        /// <summary>
        /// Re-reads the command's action result, converts it into an outcome, and finalizes it.
        /// Awaiting an already completed task adds no wait, so the method finishes synchronously.
        /// </summary>
        async Task<ExecutionOutcome> SinceOutputActionCommandSucceededReturnOutcomeFromCommandExecution(
            NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
            IExecutionCancellation executionCancellation)
        {
            var executionOutcome = GenerateExecutionOutcomeFromActionHandlerResult(newActionDispatcherExecutionProps, CommandExecution!.GetActionResultOrThrow());

            await Task.CompletedTask;
            
            return GetFinalResultAndSetState(executionOutcome, executionCancellation);
        }

        /// <summary>
        /// The target discovery check runs before SuccessArbitrator, so a discovery failure is
        /// reported even when the handler result alone would count as successful. If neither check
        /// fails, the outcome is Complete.
        /// </summary>
        static ExecutionOutcome GenerateExecutionOutcomeFromActionHandlerResult(
            NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
            ExecutionsActionResult actionHandlerResult)
        {
            var actionCommand = newActionDispatcherExecutionProps.DispatcherExecutionProps.ActionCommand;
            var variables = newActionDispatcherExecutionProps.TargetManifest.GetReadOnlyVariables();

            if (TargetDiscoveryFailed(actionCommand, variables, actionHandlerResult))
            {
                // FailTargetDiscovery must be true to reach this line, because
                // TargetDiscoveryFailed requires it.
                return ExecutionOutcome.Failed(KnownExecutionError.Create(new ActionHandlerFailedException(
                    $"Target discovery step failed as no matching targets were found and FailTargetDiscovery is set to {actionCommand.Deployment.FailTargetDiscovery}",
                    actionHandlerResult)));
            }

            var unsuccessfulActionHandlerException = SuccessArbitrator.GetExceptionFromUnsuccessfulActionHandlerResult(
                actionHandlerResult);

            if (unsuccessfulActionHandlerException is not null)
            {
                return ExecutionOutcome.Failed(KnownExecutionError.Create(unsuccessfulActionHandlerException));
            }

            return ExecutionOutcome.Complete();
        }
        
        /// <summary>
        /// All three conditions must hold, checked left to right with short-circuiting. A
        /// deployment with FailTargetDiscovery off never evaluates the variables or the handler
        /// result.
        /// </summary>
        static bool TargetDiscoveryFailed(
            ActionCommand actionCommand,
            IActionAndTargetScopedVariables variables,
            ExecutionsActionResult actionHandlerResult)
        {
            return actionCommand.Deployment.FailTargetDiscovery
                   && TargetDiscoveryContextVariablesPresent(variables)
                   && NoTargetsFound(actionHandlerResult);
        }
        
        /// <summary>
        /// For example, a script output action named create-kubernetestarget means a target was
        /// found, so this returns false. An empty list of script output actions returns true.
        /// </summary>
        static bool NoTargetsFound(ExecutionsActionResult actionHandlerResult)
        {
            return !actionHandlerResult.ScriptOutputActions.Any(a => SupportedTargetDiscoveryTypes.Contains(a.Name));
        }
        
        static bool TargetDiscoveryContextVariablesPresent(IActionAndTargetScopedVariables variables)
        {
            // A missing variable gives a null length, and null compared with zero is false. A
            // present but empty value gives 0 > 0, also false, so either case counts as not
            // present.
            return variables.Get("Octopus.TargetDiscovery.Context", null)?.Length > 0;
        }

        /// <summary>
        /// Cancellation is checked first and takes precedence. Only when it does not apply can a
        /// known error be rewritten as a controlled failure; any other outcome is returned
        /// unchanged.
        /// </summary>
        ExecutionOutcome GetFinalResultAndSetState(
            ExecutionOutcome executionOutcome,
            IExecutionCancellation executionCancellation)
        {
            if (IsCancelled(executionOutcome, executionCancellation, out var cancellationOutcome))
                return cancellationOutcome;

            if (IsKnownDeploymentFailure(executionOutcome, out var controlledFailureOutcome))
                return controlledFailureOutcome;

            return executionOutcome;
        }

        /// <summary>
        /// Only errors of type KnownError are rewritten. The original message and the known
        /// exception are wrapped in a ControlledFailureException, and the outcome becomes Failed.
        /// For any other outcome, the out value is the input itself.
        /// </summary>
        static bool IsKnownDeploymentFailure(ExecutionOutcome executionOutcome, out ExecutionOutcome controlledFailureOutcome)
        {
            controlledFailureOutcome = executionOutcome;

            if (executionOutcome.HasError &&
                executionOutcome.ExecutionError!.ErrorType == Octopus.Common.MessageContracts.ServiceBus.KnownExecutionErrorType.KnownError)
            {
                var knownExecutionError = KnownExecutionError.Create(
                    new ControlledFailureException(
                        executionOutcome.ExecutionError.Message,
                        executionOutcome.ExecutionError.GetKnownExecutionException()));

                controlledFailureOutcome = ExecutionOutcome.Failed(knownExecutionError);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Cancellation is consulted only for outcomes whose status is Complete. Any outcome with a
        /// different status, such as one still executing, is returned through the out parameter
        /// unchanged, with false as the result.
        /// </summary>
        static bool IsCancelled(ExecutionOutcome executionOutcome, IExecutionCancellation executionCancellation, out ExecutionOutcome cancellationOutcome)
        {
            cancellationOutcome = executionOutcome;

            if (executionOutcome.Status == ExecutionStatus.Complete &&
                executionCancellation.IsExecutionCancelling(executionOutcome, out var outcome))
            {
                cancellationOutcome = outcome;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pairs the dispatcher props with the script output actions from the command's action
        /// result, so it is only meaningful after the command stage has produced that result.
        /// </summary>
        ScriptOutputActionExecutionProps GetScriptOutputActionExecutionProps(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps)
            => new(newActionDispatcherExecutionProps, CommandExecution!.GetActionResultOrThrow().ScriptOutputActions);
    }
}
