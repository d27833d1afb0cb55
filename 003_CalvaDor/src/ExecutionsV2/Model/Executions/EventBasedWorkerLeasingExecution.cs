/*
 * Obtains a worker for one action on one deployment target through a request and reply exchange
 * over the bus. Start first resolves the worker pool for the action. It then looks for a package
 * worker already leased for this action and target; if one exists it is used at once. Otherwise
 * the execution stays running and emits a side effect asking for a lease. Handle reacts only to
 * lease success or failure events carrying this execution's id. On success it maps the worker and
 * records lease details, which GetWorkerReleasingExecution later hands to a releasing execution.
 * On failure it turns the mapped error into a failed outcome.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.MessageContracts.Features.WorkerPools;


namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class EventBasedWorkerLeasingExecution : BaseWorkerLeasingExecution
    {
        public EventBasedWorkerLeasingExecution(WorkerLeasingExecutionId id) : base(id)
        {}

        /// <summary>
        /// This is set only by the lease success handler. It stays null when a package worker is
        /// used, so the releasing execution built from it then completes without sending a release.
        /// </summary>
        public WorkerLeasedDetails? WorkerLeasedDetails { get; private set; }
        /// <summary>
        /// This is filled either from the package worker in Start or from the worker on the success
        /// event; GetWorkerOrThrow reads it.
        /// </summary>
        public ExecutionsWorker? Worker { get; private set; }

        protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps dispatcherExecutionProps, IExecutionCancellation executionCancellation)
        {
            // The awaited pool lookup below is the real asynchronous work. It runs on every start,
            // before the package worker check.
            await Task.CompletedTask; // async wrapper
            // Get the pool id along with the worker information we can only get right now for the step
            var workerPoolId = await GetWorkerPoolIdForAction(dispatcherExecutionProps.StepExecutionProps.WorkerPoolProvider,
                                                              dispatcherExecutionProps.ActionCommand.Action.WorkerPoolId, 
                                                              dispatcherExecutionProps.DeploymentTarget,
                                                              executionCancellation);
            // The worker leases and, further down, the process execution id both come from the
            // resilient step props obtained through GetResilientStepExecutionPropsOrThrow.
            var packageWorker = GetWorkerLeasesOrThrow(dispatcherExecutionProps).GetPackageWorkerForActionAndTarget(dispatcherExecutionProps.PlannedActionId,
                                                                                                                    dispatcherExecutionProps.DeploymentTarget);
            // With no package worker a lease is requested. The side effect carries this
            // execution's Id, so the reply events can be matched in
            // HandleMessageOfInterestOrIgnore.
            if (packageWorker is null)
            {
                return ExecutionOutcome.Executing()
                                       .WithMessages(new
                                                         LeaseWorkerForStepSideEffect(GetProcessExecutionIdOrThrow(dispatcherExecutionProps),
                                                                                      dispatcherExecutionProps.MachineExecutionId,
                                                                                      Id,
                                                                                      workerPoolId,
                                                                                      dispatcherExecutionProps.StepExecutionProps.ServerTaskId,
                                                                                      dispatcherExecutionProps.StepExecutionId,
                                                                                      dispatcherExecutionProps.ActionExecutionId,
                                                                                      dispatcherExecutionProps.ActionCommand.Action.ActionId,
                                                                                      dispatcherExecutionProps.DeploymentTargetOnBehalfOfId,
                                                                                      dispatcherExecutionProps.TaskLogForActionAndTargetCorrelationId));
            }

            // On the package worker path no lease details are recorded. The IsUsingPackageWorker
            // flag on the base class is set instead.
            Worker = packageWorker;
            IsUsingPackageWorker = true;
            
            return ExecutionOutcome.Complete();
        }
        
        protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps dispatcherExecutionProps, IMessage message, IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask; // async wrapper
            switch (message)
            {
                // Both reply events pass through the id check before their handler runs; the
                // handlers run inside lambdas, so an ignored message never touches state.
                case WorkerLeasedSuccessfullyForStepServiceBusEvent workerLeasedSuccessfully:
                    return HandleMessageOfInterestOrIgnore(workerLeasedSuccessfully.WorkerLeasingExecutionId, () => Handle(workerLeasedSuccessfully, executionCancellation));
                case WorkerLeasingFailedForStepServiceBusEvent workerLeasingFailed:
                    return HandleMessageOfInterestOrIgnore(workerLeasingFailed.WorkerLeasingExecutionId, () => Handle(workerLeasingFailed));
                default:
                    return ExecutionOutcome.Executing();
            }
        }

        /// <summary>
        /// WorkerLeasedDetails is passed as it stands, including null, and the releasing execution
        /// decides from it whether a release is needed.
        /// </summary>
        public override BaseWorkerReleasingExecution GetWorkerReleasingExecution()
        {
            return new EventBasedWorkerReleasingExecution(new WorkerReleasingExecutionId(), WorkerLeasedDetails);
        }

        /// <summary>
        /// This throws if it is called before Worker is set, for example while the lease request is
        /// still waiting for its reply.
        /// </summary>
        public override ExecutionsWorker GetWorkerOrThrow()
        {
            return Worker ?? throw new InvalidOperationException("This should not happen! Worker must not be null at this stage of the execution.");
        }

        ExecutionOutcome HandleMessageOfInterestOrIgnore(WorkerLeasingExecutionId workerLeasingExecutionId, Func<ExecutionOutcome> messageHandling)
        {
            // This means the message is meant for another worker execution, so we are ignoring it
            // This may happen when multiple servers or steps executions are processing the same execution
            if (Id != workerLeasingExecutionId)
            {
                return ExecutionOutcome.Executing();
            }

            return messageHandling();
        }
        
        ExecutionOutcome Handle(
            WorkerLeasedSuccessfullyForStepServiceBusEvent message, IExecutionCancellation executionCancellation)
        {
            // The worker and lease details are stored before the cancellation check. Even a
            // cancelling execution therefore keeps the details needed to release the leased
            // worker.
            Worker = MapFromWorkerDtoToExecutionsWorker.Map(message.WorkerDto);
            WorkerLeasedDetails = new WorkerLeasedDetails(message.WorkerId, message.WorkerTaskLeaseId, message.WorkerTaskLeaseName, message.WorkerPoolId);
            
            // When the execution is being cancelled, the outcome from the cancellation replaces
            // Complete.
            if(executionCancellation.IsExecutionCancelling(out var outcome))
            {
                return outcome;
            }
            
            return ExecutionOutcome.Complete();
        }

        ExecutionOutcome Handle(WorkerLeasingFailedForStepServiceBusEvent message)
        {
            // The error carried by the failure event is mapped from its DTO into the failed
            // outcome.
            return ExecutionOutcome.Failed(MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(message.Error));
        }
        
        static ProcessExecutionId GetProcessExecutionIdOrThrow(DispatcherExecutionProps dispatcherExecutionProps)
        {
            return dispatcherExecutionProps.StepExecutionProps.GetResilientStepExecutionPropsOrThrow().ProcessExecutionId;
        }
        
        static WorkerLeases GetWorkerLeasesOrThrow(DispatcherExecutionProps dispatcherExecutionProps)
        {
            return dispatcherExecutionProps.StepExecutionProps.GetResilientStepExecutionPropsOrThrow().WorkerLeases;
        }

        /// <summary>
        /// The action's configured pool id is resolved through the provider, which also receives
        /// the deployment target and the operation cancellation token. The returned pool's id is
        /// then converted back to a WorkerPoolId.
        /// </summary>
        static async Task<WorkerPoolId> GetWorkerPoolIdForAction(IWorkerPoolProvider workerPoolProvider, WorkerPoolId actionWorkerPoolId, ExecutionsDeploymentTarget? deploymentTargetToExecuteOn, IExecutionCancellation executionCancellation)
        {
            return (await workerPoolProvider.GetPoolFromWorkerPoolId(actionWorkerPoolId, deploymentTargetToExecuteOn, executionCancellation.OperationCancellationToken)).Id.ToWorkerPoolId();
        }
    }
}
