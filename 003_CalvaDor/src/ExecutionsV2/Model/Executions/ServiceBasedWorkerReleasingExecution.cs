/*
 * Releases a worker leased earlier by disposing the ReleaseWorkersILeased handle received from the
 * leasing execution. Start completes at once when there is no handle, and otherwise runs the
 * asynchronous dispose inside a non-resilient outcome wrapper. Handle throws because this
 * execution is not meant to receive messages.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.Orchestration.Workers;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class ServiceBasedWorkerReleasingExecution : BaseWorkerReleasingExecution
    {
        private readonly ReleaseWorkersILeased selfReleasingWorker;

        public ServiceBasedWorkerReleasingExecution(WorkerReleasingExecutionId id, ReleaseWorkersILeased selfReleasingWorker) : base(id)
        {
            this.selfReleasingWorker = selfReleasingWorker;
        }

        public override async Task<ExecutionOutcome> Start(DispatcherExecutionProps dispatcherExecutionProps, IExecutionCancellation executionCancellation)
        {
            // Defaults to complete so that a missing handle, meaning leasing never finished,
            // counts as successfully released.
            var executionOutcome = ExecutionOutcome.Complete();

            if (selfReleasingWorker != null)
            {
                executionOutcome = await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(
                    async _ =>
                    {
                        // The wrapper's cancellation token is discarded here, because DisposeAsync
                        // is called without one.
                        await selfReleasingWorker.DisposeAsync();
                    },
                    executionCancellation.OperationCancellationToken);
            }

            return executionOutcome;
        }

        public override Task<ExecutionOutcome> Handle(DispatcherExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            throw new InvalidOperationException("This should not happen! This method should not be called in the V1 pipeline.");
        }
    }
}
