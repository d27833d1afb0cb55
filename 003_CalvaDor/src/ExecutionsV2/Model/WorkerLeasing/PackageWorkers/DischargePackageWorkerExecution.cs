/*
 * Asks a strategy to release one leased package worker, then waits for the service bus event that
 * reports how the release went. Start hands the pool, worker, lease and correlation ids to the
 * discharge strategy and returns whatever outcome the strategy gives. Handle then checks each
 * incoming message. Only a success or failure event whose execution id equals this instance's Id
 * ends the run and sets Succeeded. Any other message leaves the execution running.
 */
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing.PackageWorkers
{
    public class DischargePackageWorkerExecution(
        DischargePackageWorkerExecutionId id,
        CorrelationId octoParallelCorrelationId,
        WorkerPoolId leasePoolId,
        string leaseId,
        string workerId) :
        IOctoParallelExecution<DischargePackageWorkerExecutionProps>
    {
        public DischargePackageWorkerExecutionId Id { get; private set; } = id;

        public byte[] DataVersion { get; private set; } = null!;

        /// <summary>
        /// The parallel-execution id is the string form of the wrapped Id value.
        /// </summary>
        public string OctoParallelExecutionId => Id.Value.ToString();

        public CorrelationId OctoParallelCorrelationId { get; private set; } = octoParallelCorrelationId;

        public WorkerPoolId LeasePoolId { get; private set; } = leasePoolId;

        public string LeaseId { get; private set; } = leaseId;

        public string WorkerId { get; private set; } = workerId;

        /// <summary>
        /// Stays null until a matching success or failure event is handled, then records which one
        /// arrived.
        /// </summary>
        public bool? Succeeded { get; set; }

        public async Task<ExecutionOutcome> Start(
            DischargePackageWorkerExecutionProps props,
            IExecutionCancellation executionCancellation)
        {
            // The task log is created for the parallel correlation id, so its entries are grouped
            // with the other parallel executions sharing that correlation.
            var taskLog = props.TaskLogFactory.Create(OctoParallelCorrelationId);
            return await props.DischargePackageWorkerStrategy.DischargePackageWorker(
                props.ProcessExecutionId,
                LeasePoolId,
                WorkerId,
                LeaseId,
                OctoParallelCorrelationId,
                Id,
                taskLog,
                executionCancellation);
        }

        public async Task<ExecutionOutcome> Handle(DischargePackageWorkerExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            // Completes at once; the method has no real asynchronous work and only keeps the async
            // signature.
            await Task.CompletedTask;
            switch (message)
            {
                // The Id guard matters when several discharge executions see the same events; one
                // carrying another execution's id falls through to Executing.
                case PackageWorkerReleasedSuccessfullyServiceBusEvent successEvent when Id.Equals(successEvent.DischargePackageWorkerExecutionId):
                    return HandleSuccess(successEvent);
                case PackageWorkerReleasingFailedServiceBusEvent failedEvent when Id.Equals(failedEvent.DischargePackageWorkerExecutionId):
                    return HandleFailure(props, failedEvent);
            }

            // Unrelated or mismatched messages keep the execution waiting instead of failing it.
            return ExecutionOutcome.Executing();
        }

        ExecutionOutcome HandleSuccess(PackageWorkerReleasedSuccessfullyServiceBusEvent _)
        {
            Succeeded = true;
            return ExecutionOutcome.Complete();
        }

        ExecutionOutcome HandleFailure(DischargePackageWorkerExecutionProps props, PackageWorkerReleasingFailedServiceBusEvent failedEvent)
        {
            var logger = props.TaskLogFactory.Create(OctoParallelCorrelationId);
            // The warning names the worker and lease so the failed release can be matched to its
            // lease in the task log.
            logger.Warn($"Failed to release worker {WorkerId} with lease {LeaseId}: {failedEvent.Exception.Message}");
            Succeeded = false;
            // The error carried by the event is mapped to a known execution error before it is
            // returned as the failure reason.
            return ExecutionOutcome.Failed(MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(failedEvent.Exception));
        }
    }
}
