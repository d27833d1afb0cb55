/*
 * Tracks one script or package-installation run on a single machine and turns its streamed output
 * into a final script result. Start and StartPackageInstallation pick the worker when one is set,
 * otherwise the deployment target, and hand off to the abstract methods that subclasses implement.
 * ProcessScriptStatus, which is protected for subclasses, filters each batch of output. It adds
 * the service messages, output variables, artifacts and actions it finds to lists held on the
 * instance, and returns events for the caller to publish. Complete or FailScriptExecution marks
 * the run finished, and only after that may GetScriptResult package the accumulated lists with the
 * exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Infrastructure;
using NodaTime;
using NServiceBus;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.LongRunning;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.Targets.Scripting;
using ScriptFileSpec = CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using Octopus.Tentacle.Contracts;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.ExecutionsV2.Model.Executions.ScriptExecutions
{
    [DebuggerDisplay("Phase: {CalamariExecutionPhase}, IsComplete: {IsComplete}, HasSucceeded: {HasSucceeded}")]
    public abstract class ScriptExecution
    {
        /// <summary>
        /// Named success exit code; HasSucceeded below does not read ExitCode at all, so a nonzero
        /// exit code alone does not make this execution failed.
        /// </summary>
        public const int ExitCodeIndicatingSuccess = 0;

        /// <summary>
        /// Backing field for ServiceMessages, passed by ref to EF Core's lazy-loading helper so the
        /// navigation can be filled in when the entity is loaded.
        /// </summary>
        List<CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage> _serviceMessages = new List<CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage>();

        /// <summary>
        /// Protected so only subclasses construct it, through ScriptExecutionFactory in this
        /// document. When lazyLoader is null, ServiceMessages returns its backing list directly.
        /// </summary>
        protected ScriptExecution(
            ScriptExecutionId id,
            ProcessExecutionId processExecutionId,
            StepExecutionId stepExecutionId,
            MachineExecutionId machineExecutionId,
            ActionExecutionId actionExecutionId,
            CalamariExecutionId calamariExecutionId,
            ExecutionsWorker? worker,
            TimeSpan? isolationMutexTimeout,
            string? isolationMutexName,
            CorrelationId serverTaskCorrelationId,
            CalamariExecutionPhase? calamariExecutionPhase,
            ILazyLoader? lazyLoader = null
        )
        {
            Id = id;
            ProcessExecutionId = processExecutionId;
            StepExecutionId = stepExecutionId;
            MachineExecutionId = machineExecutionId;
            ActionExecutionId = actionExecutionId;
            CalamariExecutionId = calamariExecutionId;
            Worker = worker;
            IsolationMutexTimeout = isolationMutexTimeout;
            IsolationMutexName = isolationMutexName;
            ServerTaskCorrelationId = serverTaskCorrelationId;
            CalamariExecutionPhase = calamariExecutionPhase;
            LazyLoader = lazyLoader;
            // Replaces the list made by the field initializer, so a freshly built execution starts
            // with an empty, non-null ServiceMessages.
            ServiceMessages = new List<CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage>();
        }

        /// <summary>
        /// Records the start time, chooses the machine and delegates to the subclass; the
        /// subclass's outcome is returned unchanged.
        /// </summary>
        public ExecutionOutcome Start(ScriptExecutionProps scriptExecutionProps,
            ScriptCollection scriptCollection,
            IReadOnlyList<ScriptFileSpec.ScriptFileWithContent> files,
            IReadOnlyList<string> bootstrapperArguments,
            ScriptIsolationLevel scriptIsolationLevel,
            string? actionId,
            ExecutionsDeploymentTarget deploymentTarget,
            CorrelationId taskLogCorrelationId,
            bool isRaw = false,
            ActionContainerDetails? actionContainerDetails = null,
            string? serviceAccountName = null,
            KubernetesAgentAuthContext? authContext = null,
            ExecutionTargetDetails? executionTargetDetails = null)
        {
            // Taken from the injected clock before dispatch, so the time is recorded even if
            // StartScriptOnMachine then fails or throws.
            ScriptStartTime = scriptExecutionProps.OctopusInstanceEnvironment.Clock.GetCurrentInstant();
            // Prefers the worker, and falls back to the deployment target when Worker is null or
            // is not an ExecutionsMachine. ScriptExecutionFactory makes the same worker-first
            // choice when it picks SSH or Tentacle, so the two must stay in step.
            var machineToExecuteOn = Worker as ExecutionsMachine ?? deploymentTarget;
            return StartScriptOnMachine(
                scriptExecutionProps,
                machineToExecuteOn,
                scriptCollection,
                files,
                bootstrapperArguments,
                scriptIsolationLevel,
                actionId,
                deploymentTarget,
                taskLogCorrelationId,
                isRaw,
                actionContainerDetails,
                serviceAccountName,
                authContext,
                executionTargetDetails);
        }

        protected abstract ExecutionOutcome StartScriptOnMachine(
            ScriptExecutionProps scriptExecutionProps,
            ExecutionsMachine machineToExecuteOn,
            ScriptCollection scriptCollection,
            IReadOnlyList<ScriptFileSpec.ScriptFileWithContent> files,
            IReadOnlyList<string> bootstrapperArguments,
            ScriptIsolationLevel scriptIsolationLevel,
            string? actionId,
            ExecutionsDeploymentTarget deploymentTarget,
            CorrelationId taskLogCorrelationId,
            bool isRaw,
            ActionContainerDetails? actionContainerDetails,
            string? serviceAccountName,
            KubernetesAgentAuthContext? authContext,
            ExecutionTargetDetails? executionTargetDetails);

        /// <summary>
        /// Same machine choice as Start, but ScriptStartTime is not set on this path.
        /// </summary>
        public ExecutionOutcome StartPackageInstallation(
            ScriptExecutionProps scriptExecutionProps,
            IDeploymentPackageVersion deploymentPackageVersion,
            PreviouslyAcquiredPackageVersion previouslyAcquiredPackageVersion,
            CompressionType compressionType,
            ScriptCollection scriptCollection,
            string? packageFilename,
            CalvaDor.Extensibility.HostServices.Diagnostics.ITaskLog taskLog,
            string? actionId,
            ExecutionsDeploymentTarget deploymentTarget)
        {
            var machineToExecuteOn = Worker as ExecutionsMachine ?? deploymentTarget;
            return StartPackageInstallationOnMachine(
                scriptExecutionProps,
                machineToExecuteOn,
                deploymentPackageVersion,
                previouslyAcquiredPackageVersion,
                compressionType,
                scriptCollection,
                packageFilename,
                taskLog,
                actionId,
                deploymentTarget);
        }

        protected abstract ExecutionOutcome StartPackageInstallationOnMachine(
            ScriptExecutionProps scriptExecutionProps,
            ExecutionsMachine machineToExecuteOn,
            IDeploymentPackageVersion deploymentPackageVersion,
            PreviouslyAcquiredPackageVersion previouslyAcquiredPackageVersion,
            CompressionType compressionType,
            ScriptCollection scriptCollection,
            string? packageFilename,
            CalvaDor.Extensibility.HostServices.Diagnostics.ITaskLog taskLog,
            string? actionId,
            ExecutionsDeploymentTarget deploymentTarget);

        public abstract Task<ExecutionOutcome> Handle(
            ScriptExecutionProps scriptExecutionProps,
            IMessage message,
            IExecutionCancellation executionCancellation);

        /// <summary>
        /// Builds the final result from everything that ProcessScriptStatus has accumulated across
        /// all batches.
        /// </summary>
        public CalvaDor.Orchestration.Targets.Scripting.ScriptResult GetScriptResult()
        {
            // Precondition: IsComplete, set only by Complete, which FailScriptExecution also
            // calls.
            if (!IsComplete)
            {
                throw new InvalidOperationException(
                    "We shouldn't get script result before the script execution is completed");
            }

            // Keyed by name, so a duplicate name keeps the last one in list order. For example, if
            // batch 1 yields X=a and batch 2 yields X=b, the result holds X=b.
            var outputVariables = new CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.OutputVariableCollection();
            foreach (var outputVariable in OutputVariables)
            {
                outputVariables[outputVariable.Name] = outputVariable;
            }

            // ToList copies each list, so later changes to this execution do not alter a result
            // already returned. GetExitCodeOrThrow throws when ExitCode was never set, which
            // happens if FailScriptExecution completed the run before any Complete status was
            // processed.
            return CalvaDor.Orchestration.Targets.Scripting.ScriptResult
                .FromScriptExecution(
                    GetExitCodeOrThrow(),
                    CollectedArtifacts.ToList(),
                    ScriptOutputActions.ToList(),
                    outputVariables,
                    ServiceMessages.ToList(),
                    ResultMessage);
        }

        /// <summary>
        /// Handles one batch of script output and can be called many times for the same run. The
        /// lists on the instance grow with each call, and the returned messages are only those this
        /// batch produced.
        /// </summary>
        protected List<IMessage> ProcessScriptStatus(ScriptExecutionProps scriptExecutionProps,
            ProcessState processState,
            IEnumerable<ProcessOutput> scriptOutput,
            int? exitCode)
        {
            var events = new List<IMessage>();

            // Handed the same events list that this method returns, so anything it records there
            // reaches the caller.
            var calamariExecution = new SideEffectCalamariDataLogger(events);

            // Null when the props carry no ServiceMessageProps. In that case the filter gets no
            // action handler and only the published-event marker is emitted.
            var serviceMessagePublisher = CreateServiceMessagesPublisher(scriptExecutionProps);

            // A new filter is built for each batch, but the persisted ScriptOutputFilterState is
            // passed in so that state carries over between calls.
            var outputFilter = new ScriptOutputFilter(
                scriptExecutionProps.TaskLog,
                calamariExecution,
                serviceMessagePublisher == null
                    ? null
                    : new ScriptOutputActionHandler(serviceMessagePublisher.Publish),
                ScriptOutputFilterState
            );

            outputFilter.Write(scriptOutput);

            // Only the final batch finishes the filter and records ResultMessage and ExitCode.
            // Earlier batches leave ExitCode null, even when an exitCode argument is supplied.
            if (processState == ProcessState.Complete)
            {
                outputFilter.Finish();
                ResultMessage = outputFilter.ResultMessage;
                ExitCode = exitCode;
            }

            // Appends rather than replaces, so results from every batch build up for
            // GetScriptResult.
            ServiceMessages.AddRange(outputFilter.ServiceMessages);
            OutputVariables.AddRange(outputFilter.OutputVariables.Values);
            CollectedArtifacts.AddRange(outputFilter.Artifacts);
            ScriptOutputActions.AddRange(outputFilter.Actions);

            // Processing events are appended after whatever the logger recorded while the output
            // was being written.
            events.AddRange(
                CreateEventsFromProcessingScriptStatus(
                    scriptExecutionProps,
                    outputFilter.Actions,
                    serviceMessagePublisher));

            return events;
        }

        private static ResilientServiceMessagesPublisher? CreateServiceMessagesPublisher(ScriptExecutionProps scriptExecutionProps)
        {
            return scriptExecutionProps.ServiceMessageProps != null
                ? new ResilientServiceMessagesPublisher(scriptExecutionProps.ServiceMessageProps.ServiceMessageConverterProvider)
                : null;
        }

        /// <summary>
        /// Always returns at least one event, even when the action list is empty.
        /// Publisher-generated events follow only when a publisher exists.
        /// </summary>
        private static IEnumerable<IEvent> CreateEventsFromProcessingScriptStatus(
            ScriptExecutionProps scriptExecutionProps,
            List<CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ScriptOutputAction> serviceMessageActions,
            ResilientServiceMessagesPublisher? serviceMessagePublisher)
        {
            var events = new List<IEvent>
            {
                new ServiceMessagesPublishedEvent
                {
                    ServiceMessageActions = serviceMessageActions
                }
            };

            if (serviceMessagePublisher != null)
            {
                events.AddRange(serviceMessagePublisher.CreateEventsFromProcessingScriptStatus(scriptExecutionProps));
            }

            return events;
        }

        /// <summary>
        /// Marks the run complete before recording the error, so HasFailed becomes true and
        /// HasSucceeded becomes false. ExitCode is left untouched.
        /// </summary>
        protected ExecutionOutcome FailScriptExecution(KnownExecutionError knownExecutionError)
        {
            Complete();

            Error = knownExecutionError;

            return ExecutionOutcome.Failed(knownExecutionError);
        }

        public ScriptExecutionId Id { get; private set; }
        public ProcessExecutionId ProcessExecutionId { get; private set; }
        public StepExecutionId StepExecutionId { get; private set; }
        public MachineExecutionId MachineExecutionId { get; private set; }
        public ActionExecutionId ActionExecutionId { get; private set; }
        public CalamariExecutionId CalamariExecutionId { get; private set; }
        public CorrelationId ServerTaskCorrelationId { get; private set; }
        public Octopus.Core.ExecutionsV2.Machines.ExecutionsWorker? Worker { get; }
        public ILazyLoader? LazyLoader { get; }
        public TimeSpan? IsolationMutexTimeout { get; private set; }
        public string? IsolationMutexName { get; private set; }
        public bool IsComplete { get; private set; }
        public CalamariExecutionPhase? CalamariExecutionPhase { get; private set; }
        public string? ResultMessage { get; private set; }

        /// <summary>
        /// Returns the backing list, after giving the lazy loader a chance to fill it, or a new
        /// empty list when the backing list is null.
        /// </summary>
        public List<CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage> ServiceMessages
        {
            get => LazyLoader.Load(this, ref _serviceMessages, nameof(ServiceMessages)) ?? new List<CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ServiceMessage>();
            private init => _serviceMessages = value;
        }

        /// <summary>
        /// Persisted on the execution so output filtering can resume across separate
        /// ProcessScriptStatus calls.
        /// </summary>
        public Octopus.Core.Orchestration.Targets.Scripting.ScriptOutputFilterState ScriptOutputFilterState { get; private set; } =
            new();
        public List<CollectedArtifact> CollectedArtifacts { get; private set; } = new();
        public List<CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ScriptOutputAction> ScriptOutputActions { get; private set; } = new();
        public List<CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.OutputVariable> OutputVariables { get; private set; } = new();
        public byte[]? DataVersion { get; private set; }
        /// <summary>
        /// True only when the run is complete and no error was recorded; the exit code is not
        /// consulted.
        /// </summary>
        public bool HasSucceeded => IsComplete && !HasFailed;
        public bool HasFailed => Error != null;
        public KnownExecutionError? Error { get; private set; }
        public int? ExitCode { get; private set; }
        public Instant ScriptStartTime { get; private set; }

        protected void Complete()
        {
            IsComplete = true;
        }

        /// <summary>
        /// Used only by GetScriptResult, which turns a missing exit code into an
        /// InvalidOperationException instead of a default value.
        /// </summary>
        int GetExitCodeOrThrow()
        {
            if (ExitCode == null)
            {
                throw new InvalidOperationException("This should not happen. We should always have exit code");
            }

            return ExitCode.Value;
        }
    }
}
