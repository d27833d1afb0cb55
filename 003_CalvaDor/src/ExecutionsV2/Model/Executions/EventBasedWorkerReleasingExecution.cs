/*
 * Releases a worker that an earlier leasing execution obtained, using the same request and reply
 * pattern over the bus. The lease details given at construction decide the path. With none, Start
 * completes immediately. Otherwise Start emits a release side effect carrying the pool, worker and
 * lease identifiers together with this execution's id. Handle then completes or fails only on
 * release events whose releasing execution id equals this one, and keeps running for any other
 * message. The record at the end carries the lease details from the leasing execution to this one.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class EventBasedWorkerReleasingExecution : BaseWorkerReleasingExecution
    {
        /// <summary>
        /// This constructor sets only the id and leaves the details null, so an instance built
        /// through it completes on Start without releasing anything.
        /// </summary>
        EventBasedWorkerReleasingExecution(WorkerReleasingExecutionId id) : base(id)
        {
        }

        /// <summary>
        /// This is the constructor the leasing execution uses, passing on whatever lease details it
        /// recorded.
        /// </summary>
        public EventBasedWorkerReleasingExecution(WorkerReleasingExecutionId id, WorkerLeasedDetails? workerLeasedDetails) : base(id)
        {
            WorkerLeasedDetails = workerLeasedDetails;
        }

        /// <summary>
        /// The setter is private, so the details change only through the constructor.
        /// </summary>
        public WorkerLeasedDetails? WorkerLeasedDetails { get; private set; }

        /// <summary>
        /// Start and Handle are overridden directly here, rather than the StartInternal and
        /// HandleInternal hooks that the other executions in this folder override.
        /// </summary>
        public override async Task<ExecutionOutcome> Start(DispatcherExecutionProps dispatcherExecutionProps, IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask; // async wrapper
            // The details are null when the leasing execution used a package worker or never
            // received a lease success event.
            if (WorkerLeasedDetails == null)
            {
                // The worker wasn't leased, so no need to release it. So we are done.
                return ExecutionOutcome.Complete();
            }
            // The side effect includes this execution's Id so the reply events can be matched. The
            // lease details supply the pool, worker and lease fields.
            return ExecutionOutcome.Executing().WithMessages(new ReleaseWorkerForStepSideEffect(GetProcessExecutionIdOrThrow(dispatcherExecutionProps),
                                                                                                dispatcherExecutionProps.MachineExecutionId,
                                                                                                Id,
                                                                                                WorkerLeasedDetails.WorkerPoolId,
                                                                                                WorkerLeasedDetails.WorkerId,
                                                                                                WorkerLeasedDetails.WorkerTaskLeaseId,
                                                                                                WorkerLeasedDetails.WorkerTaskLeaseName,
                                                                                                dispatcherExecutionProps.StepExecutionId,
                                                                                                dispatcherExecutionProps.ActionExecutionId,
                                                                                                dispatcherExecutionProps.ActionCommand.Action.ActionId,
                                                                                                dispatcherExecutionProps.DeploymentTargetOnBehalfOfId,
                                                                                                dispatcherExecutionProps.TaskLogForActionAndTargetCorrelationId));
        }
        
        public override async Task<ExecutionOutcome> Handle(DispatcherExecutionProps dispatcherExecutionProps, IMessage message, IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask; // async wrapper
            switch (message)
            {
                // Each release reply is filtered by its releasing execution id before its handler
                // runs.
                case WorkerReleasedForStepSuccessfullyServiceBusEvent workerReleased:
                    return HandleMessageOfInterestOrIgnore(workerReleased.WorkerReleasingExecutionId, () => Handle(workerReleased));
                case WorkerReleasingForStepFailedServiceBusEvent releasingFailed:
                    return HandleMessageOfInterestOrIgnore(releasingFailed.WorkerReleasingExecutionId, () => Handle(releasingFailed));
                default:
                    // Any other message keeps the execution waiting for its release reply.
                    return ExecutionOutcome.Executing();
            }
        }

        /// <summary>
        /// This uses the same id filter as the leasing execution, but compares
        /// WorkerReleasingExecutionId values.
        /// </summary>
        ExecutionOutcome HandleMessageOfInterestOrIgnore(WorkerReleasingExecutionId workerReleasingExecutionId,
                                                         Func<ExecutionOutcome> messageHandling)
        {
            // This means the message is meant for another worker execution, so we are ignoring it
            // This may happen when multiple servers or steps executions are processing the same execution
            if (Id != workerReleasingExecutionId)
            {
                return ExecutionOutcome.Executing();
            }

            return messageHandling();
        }

        /// <summary>
        /// The success event carries nothing this execution needs, so the parameter is discarded.
        /// </summary>
        ExecutionOutcome Handle(WorkerReleasedForStepSuccessfullyServiceBusEvent _)
        {
            return ExecutionOutcome.Complete();
        }

        ExecutionOutcome Handle(WorkerReleasingForStepFailedServiceBusEvent workerReleasingForStepFailedServiceBusEvent)
        {
            // The release failure's error DTO is mapped into the failed outcome.
            return ExecutionOutcome.Failed(MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(workerReleasingForStepFailedServiceBusEvent.Error));
        }
        
        /// <summary>
        /// This reads the process execution id from the resilient step props, the same way the
        /// leasing execution does.
        /// </summary>
        static ProcessExecutionId GetProcessExecutionIdOrThrow(DispatcherExecutionProps dispatcherExecutionProps)
        {
            return dispatcherExecutionProps.StepExecutionProps.GetResilientStepExecutionPropsOrThrow().ProcessExecutionId;
        }
    }

    /// <summary>
    /// These are the lease identifiers taken from the lease success event. The release side effect
    /// sends all four of them back.
    /// </summary>
    public record WorkerLeasedDetails(string WorkerId,
                                      string WorkerTaskLeaseId,
                                      string WorkerTaskLeaseName,
                                      WorkerPoolId WorkerPoolId);
}
