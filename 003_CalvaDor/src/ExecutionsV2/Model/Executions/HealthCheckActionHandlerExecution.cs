/*
 * Runs a health check step as two child executions in a fixed order: the health check, then the
 * update of machines in the deployment. StartInternal starts the health check and starts the
 * update child only when the health check is neither still executing nor in error, then aggregates
 * both outcomes. HandleInternal sends each message to the first child that has not completed. The
 * same step forward to the update child happens on the message that finishes the health check.
 * Once both children are complete, a further message is treated as an invalid state.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class HealthCheckActionHandlerExecution : ServerActionHandlerExecution
    {
        /// <summary>
        /// Sets only Id. Both child properties stay unset until assigned through their protected
        /// setters.
        /// </summary>
        protected HealthCheckActionHandlerExecution(Guid id)
        {
            Id = id;
        }

        public HealthCheckActionHandlerExecution(Guid id,
            HealthCheckExecution healthHealthCheckExecution,
            UpdateMachinesInDeploymentExecution updateMachinesInDeploymentExecution)
        {
            Id = id;
            HealthCheckExecution = healthHealthCheckExecution;
            UpdateMachinesInDeploymentExecution = updateMachinesInDeploymentExecution;
        }

        public HealthCheckExecution HealthCheckExecution { get; protected set; }

        public UpdateMachinesInDeploymentExecution UpdateMachinesInDeploymentExecution { get; protected set; }

        /// <summary>
        /// Uses three separate GUIDs, one each for the handler, the health check child and the
        /// update child, and the event-driven variants of both children.
        /// </summary>
        public static HealthCheckActionHandlerExecution Create()
        {
            return new HealthCheckActionHandlerExecution(Guid.NewGuid(),
                EventDrivenHealthCheckExecution.Create(),
                new EventDrivenUpdateMachinesInDeploymentExecution(Guid.NewGuid()));
        }

        protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps props,
            IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask;
            var healthCheckOutcome = await HealthCheckExecution.Start(props, executionCancellation);

            // An executing health check still needs messages, and an errored one must not go on to
            // the update. In both cases its outcome is returned alone. Only an error flag equal to
            // true stops here.
            if (healthCheckOutcome.Status == ExecutionStatus.Executing
                || healthCheckOutcome.HasError == true)
            {
                return healthCheckOutcome;
            }

            var progressToUpdateMachinesInDeploymentOutcome = await ProgressToUpdateMachinesInDeployment(props, executionCancellation);

            return ExecutionOutcome.Aggregate(healthCheckOutcome, progressToUpdateMachinesInDeploymentOutcome);
        }

        private async Task<ExecutionOutcome> ProgressToUpdateMachinesInDeployment(DispatcherExecutionProps props,
            IExecutionCancellation executionCancellation)
        {
            return await UpdateMachinesInDeploymentExecution.Start(props, executionCancellation);
        }

        protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props,
            IMessage message,
            IExecutionCancellation executionCancellation)
        {
            // While the health check is unfinished, the message goes to it. If this message
            // completes it without error, the update child is started in the same call.
            if (!HealthCheckExecution.IsCompleted)
            {
                var healthCheckOutcome = await HealthCheckExecution.Handle(props, message, executionCancellation);

                if (healthCheckOutcome.Status == ExecutionStatus.Executing
                    || healthCheckOutcome.HasError == true)
                {
                    return healthCheckOutcome;
                }

                var progressToUpdateMachinesInDeploymentOutcome = await ProgressToUpdateMachinesInDeployment(props, executionCancellation);

                return ExecutionOutcome.Aggregate(healthCheckOutcome, progressToUpdateMachinesInDeploymentOutcome);
            }

            // After the health check is complete, messages go to the update child. Its outcome is
            // returned on its own, not aggregated with the earlier one.
            if (!UpdateMachinesInDeploymentExecution.IsCompleted)
            {
                var inProgress = await UpdateMachinesInDeploymentExecution.Handle(props, message, executionCancellation);
                return inProgress;
            }

            // Reaching here means both children reported IsCompleted, so no child can accept the
            // message.
            throw new Core.Model.Exceptions.DomainException(
                $"Invalid state encountered: Handler execution must be complete, if both child executions are complete, so we should not be trying to handle messages.");
        }

    }
}
