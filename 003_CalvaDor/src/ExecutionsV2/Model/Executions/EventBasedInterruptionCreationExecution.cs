/*
 * Requests a manual intervention interruption over the message bus and waits for the matching
 * reply. ExternalInterruptionId ties the outgoing CreateManualInterventionInterruptionCommand to
 * its reply events. StartInternal logs, gathers the variables and sends the command. On a matching
 * success event, the created interruption id is stored in the action's Context, and the process is
 * paused when there is no deployment target. A matching failure event yields a failed outcome with
 * its error message, and any other message keeps the execution Executing.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class EventBasedInterruptionCreationExecution : BaseInterruptionCreationExecution
    {
        /// <summary>
        /// The id is fixed once construction ends; it is used both in the outgoing command and when
        /// matching reply events.
        /// </summary>
        public ExternalInterruptionId ExternalInterruptionId { get; private set; }

        public EventBasedInterruptionCreationExecution(Guid id, ExternalInterruptionId externalInterruptionId) : base(id)
        {
            ExternalInterruptionId = externalInterruptionId;
        }

        public EventBasedInterruptionCreationExecution(Guid id) : base(id)
        {
            // A new random Guid string is generated, so each instance built this way correlates
            // only with its own replies.
            ExternalInterruptionId = new ExternalInterruptionId(Guid.NewGuid().ToString());
        }

        protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps props, IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask;
            
            LogOnStart(props);

            var variablesDto = GetVariables(props);

            // The tenant id is null when the execution plan has no tenant.
            var manualInterventionMessage = new CreateManualInterventionInterruptionCommand(
                props.ServerTaskId,
                props.StepExecutionProps.DeploymentPlan.Execution.SpaceId,
                props.InContextCorrelationId,
                props.ActionCommand.Action.ActionId,
                props.ActionCommand.Action.Name,
                props.ExecutionPlan.ProjectId,
                props.StepExecutionProps.DeploymentPlan.Environment.Id,
                props.ExecutionPlan.Tenant?.Id,
                props.ExecutionPlan.Execution.Id.Value,
                variablesDto,
                ExternalInterruptionId);

            return ExecutionOutcome.Executing().WithMessages(manualInterventionMessage);
        }

        protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask;
            
            switch (message)
            {
                case ManualInterventionInterruptionCreationSucceededEvent manualInterventionInterruptionCreationSucceededEvent when manualInterventionInterruptionCreationSucceededEvent.ExternalInterruptionId.Equals(ExternalInterruptionId):
                    // The interruption id is written under the "InterruptionId" key of the
                    // action's Context, replacing any value already there.
                    props.ActionCommand.Action.Context["InterruptionId"] = manualInterventionInterruptionCreationSucceededEvent.InterruptionId.Value;

                    // Only an action with no deployment target pauses the process execution.
                    if (props.DeploymentTarget == null)
                    {
                        props.StepExecutionProps.ProcessExecutionPauser.Pause();
                    }

                    return ExecutionOutcome.Complete();
                case ManualInterventionInterruptionCreationFailedEvent manualInterventionInterruptionCreationFailedEvent when manualInterventionInterruptionCreationFailedEvent.ExternalInterruptionId.Equals(ExternalInterruptionId):
                    return ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError(manualInterventionInterruptionCreationFailedEvent.ErrorMessage));
                default:
                    // Other messages, including events for other interruptions, leave the
                    // execution waiting.
                    return ExecutionOutcome.Executing();
            }
        }
    }
}
