/*
 * Updates machine variables through messaging rather than inline. When the base execution reaches
 * the machine-variable update, this subclass sends a command to persist the plan's manifest
 * variables and stays executing until a matching persistence event arrives. The command id created
 * at construction links the outgoing command to its reply, so HandleInternal completes or fails
 * only on events that carry that same id.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class EventDrivenUpdateMachinesInDeploymentExecution : UpdateMachinesInDeploymentExecution
    {
        public EventDrivenUpdateMachinesInDeploymentExecution(Guid id) : base(id)
        {
            // One id per execution instance, used for the command that is sent and for matching
            // every reply.
            PersistUpdatedExecutionMachineVariablesCommandId = new PersistUpdatedExecutionMachineVariablesCommandId();
        }
        
        public PersistUpdatedExecutionMachineVariablesCommandId PersistUpdatedExecutionMachineVariablesCommandId { get; private set; }
        
        protected override async Task<ExecutionOutcome> OnMachineVariableUpdate(
            DispatcherExecutionProps props,
            IExecutionCancellation executionCancellation)
        {
            // Satisfies the async signature; no asynchronous work happens here.
            await Task.CompletedTask;
            
            var variableSetToPersist = props.ExecutionPlan.Manifest.Variables;
            var message = new PersistUpdatedExecutionMachineVariablesCommand(PersistUpdatedExecutionMachineVariablesCommandId, props.StepExecutionProps.DeploymentPlan.Execution.SpaceId, props.ServerTaskId, variableSetToPersist);
            // Returns Executing rather than Complete because completion is decided later in
            // HandleInternal, when the reply event arrives.
            return ExecutionOutcome.Executing()
                .WithMessages(message);
        }

        protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, IMessage message,
            IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask;

            if (message is VariableSetPersistenceSucceededEvent succeededEvent &&
                PersistUpdatedExecutionMachineVariablesCommandId.Equals(succeededEvent.PersistUpdatedExecutionMachineVariablesCommandId))
            {
                return ExecutionOutcome.Complete();
            }

            if (message is VariableSetPersistenceFailedEvent failureEvent &&
                PersistUpdatedExecutionMachineVariablesCommandId.Equals(failureEvent.PersistUpdatedExecutionMachineVariablesCommandId))
            {
                return ExecutionOutcome.Failed(
                    KnownExecutionError.CreateGeneralError(failureEvent.ErrorMessage));
            }

            // Unrelated messages, and persistence events for a different command id, leave the
            // execution waiting.
            return ExecutionOutcome.Executing();
        }
    }
}
