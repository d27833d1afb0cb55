/*
 * Defines the shape of a guidance interruption execution. It carries its own id, the id of the
 * external interruption, optional child executions that create the interruption and wait on it,
 * and the error that triggered it. Subclasses drive it through Start and then Handle for each
 * incoming bus message, each returning an ExecutionOutcome, and may record a Result.
 */
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.GuidedFailure;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public abstract class BaseGuidanceInterruptionExecution
    {
        /// <summary>
        /// Asynchronous factory that builds an interruption execution from the error that caused
        /// it; the token allows cancelling the build.
        /// </summary>
        public delegate Task<BaseGuidanceInterruptionExecution> Factory(
            KnownExecutionError executionError,
            CancellationToken cancellationToken);
        

        /// <summary>
        /// Creates an execution from its ids alone. The creation and wait executions and the error
        /// stay null, so code reading them must allow for their absence.
        /// </summary>
        protected BaseGuidanceInterruptionExecution(
            InterruptionExecutionId id,
            ExternalInterruptionId externalInterruptionId)
        {
            Id = id;
            ExternalInterruptionId = externalInterruptionId;
            InterruptionCreationExecution = null;
            WaitForInterruptionExecution = null;
            ExecutionError = null;
        }

        /// <summary>
        /// Creates a fully populated execution whose child executions and triggering error are
        /// already known.
        /// </summary>
        protected BaseGuidanceInterruptionExecution(
            InterruptionExecutionId id,
            ExternalInterruptionId externalInterruptionId,
            BaseGuidanceInterruptionCreationExecution interruptionCreationExecution,
            BaseWaitForGuidanceInterruptionExecution waitForInterruptionExecution,
            KnownExecutionError executionError)
        {
            Id = id;
            ExternalInterruptionId = externalInterruptionId;
            InterruptionCreationExecution = interruptionCreationExecution;
            WaitForInterruptionExecution = waitForInterruptionExecution;
            ExecutionError = executionError;
        }

        public InterruptionExecutionId Id { get; private set; }
        public ExternalInterruptionId ExternalInterruptionId { get; private set; }
        public BaseGuidanceInterruptionCreationExecution InterruptionCreationExecution { get; private set; }

        public BaseWaitForGuidanceInterruptionExecution WaitForInterruptionExecution { get; private set; }

        public KnownExecutionError ExecutionError { get; private set; }
        /// <summary>
        /// Nullable and settable only by subclasses, so it stays null until a subclass records a
        /// result.
        /// </summary>
        public GuidanceInterruptionExecutionResult? Result { get; protected set; }
        public byte[] DataVersion { get; private set; }

        public abstract Task<ExecutionOutcome> Start(
            GuidanceInterruptionExecutionProps props,
            IExecutionCancellation executionCancellation);

        public abstract Task<ExecutionOutcome> Handle(
            GuidanceInterruptionExecutionProps props,
            IMessage message,
            IExecutionCancellation executionCancellation);
    }
}
