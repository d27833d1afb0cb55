/*
 * Runs a health check by sending a command and waiting for a result event tagged with this
 * execution's health check id. Start builds the command from the props through the base class. It
 * fails at once if building reports an error; otherwise it emits the command and keeps running.
 * Handle completes or fails on success or failure events whose health check id matches. It fails
 * on a process execution timeout only when the unresponsive execution toggle is on, and keeps
 * running for anything else.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class EventDrivenHealthCheckExecution : HealthCheckExecution
    {
        /// <summary>
        /// The constructor is protected, so it is reached through Create or a subclass.
        /// </summary>
        protected EventDrivenHealthCheckExecution(Guid id, HealthCheckId healthCheckId) : base(id)
        {
            HealthCheckId = healthCheckId;
        }

        /// <summary>
        /// This id links the emitted command to the result events, and Handle matches incoming
        /// events against it.
        /// </summary>
        public HealthCheckId HealthCheckId { get; set; }

        public static EventDrivenHealthCheckExecution Create()
        {
            // Create draws a new random execution id and a new health check id.
            return new EventDrivenHealthCheckExecution(Guid.NewGuid(), new HealthCheckId());
        }

        protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps props, IExecutionCancellation executionCancellation)
        {
            // async wrapper
            await Task.CompletedTask;
            
            // The base class builds the command from the props and this execution's HealthCheckId.
            var healtCheckCommandResult = CreateHealthCheckCommand(props, HealthCheckId);

            // The result holds either an error or a command; the ! operators rely on exactly one
            // of them being set.
            if (healtCheckCommandResult.HasError)
            {
                return ExecutionOutcome.Failed(healtCheckCommandResult.Error!);
            }
            return ExecutionOutcome.Executing().WithMessages(healtCheckCommandResult.Value!);
        }

        protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            // async wrapper
            await Task.CompletedTask;

            // healtcheck specific messages from agent
            switch (message)
            {
                // Success
                case HealthCheckSucceededServiceBusEvent healthcheckCompleteEvent
                    when healthcheckCompleteEvent.HealthCheckId == HealthCheckId:
                    return ExecutionOutcome.Complete();

                // Failure
                case HealthCheckFailedServiceBusEvent workerHealthCheckFailedServiceBusEvent
                    when workerHealthCheckFailedServiceBusEvent.HealthCheckId == HealthCheckId:
                    return ExecutionOutcome.Failed(KnownExecutionError.CreateActivityFailedError(workerHealthCheckFailedServiceBusEvent.Message));

                // Timeout events are not filtered by health check id, so any that reach this
                // execution are handled.
                case ProcessExecutionTimedOutServiceBusEvent processExecutionTimedOutEvent:
                    return await Handle(props, processExecutionTimedOutEvent, executionCancellation);

                default:
                {
                    // Success or failure events for another health check land here and keep this
                    // execution running.
                    return ExecutionOutcome.Executing();
                }
            }
        }
        
        async Task<ExecutionOutcome> Handle(DispatcherExecutionProps props, ProcessExecutionTimedOutServiceBusEvent processExecutionTimedOutEvent, IExecutionCancellation executionCancellation)
        {
            // The toggle is read on each timeout event, using the operation cancellation token.
            // When it is off, the timeout is ignored and the check keeps waiting.
            if (await props.StepExecutionProps.ExecutionFeatureToggles.TerminateUnresponsiveProcessExecutionsFeatureToggle.IsEnabled(executionCancellation.OperationCancellationToken))
            {
                return ExecutionOutcome.Failed(UnresponsiveProcessExecutionError.From(processExecutionTimedOutEvent));
            }

            return ExecutionOutcome.Executing();
        }

        ExecutionOutcome ReturnFailureOutcome(string message)
        {
            return ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError(message));
        }
    }
}
