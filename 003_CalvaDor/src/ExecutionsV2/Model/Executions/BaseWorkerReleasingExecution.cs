/*
 * Base for the execution that releases a leased worker. It does not derive from
 * CompletableGenericExecution, so no completion flag guards Handle here and subclasses must track
 * completion themselves.
 */
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public abstract class BaseWorkerReleasingExecution
    {
        protected BaseWorkerReleasingExecution(WorkerReleasingExecutionId id)
        {
            Id = id;
        }

        public WorkerReleasingExecutionId Id { get; private set; }

        public byte[] DataVersion { get; private set; }

        public abstract Task<ExecutionOutcome> Start(DispatcherExecutionProps props, IExecutionCancellation executionCancellation);

        /// <summary>
        /// Receives one incoming bus message; the returned ExecutionOutcome reports whether the
        /// release has finished.
        /// </summary>
        public abstract Task<ExecutionOutcome> Handle(
            DispatcherExecutionProps props,
            IMessage message,
            IExecutionCancellation executionCancellation);
    }
}
