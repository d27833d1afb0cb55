/*
 * Waits for a manual intervention on the action and target being deployed, driven by bus events.
 * Start completes at once when the props carry no deployment target, and otherwise keeps the
 * execution running. Handle maps each manual intervention submitted event to the domain
 * interruption. It completes through the resumption completer only when the interruption's id
 * equals the id stored in the action context. Any other message, or an intervention for a
 * different id, leaves the execution running.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Features.Interruptions.MessageContracts;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class EventBasedWaitForInterruptionExecution : BaseWaitForInterruptionExecution
    {
        /// <summary>
        /// This is the key under which the action command's context holds the id of the
        /// interruption this execution waits for.
        /// </summary>
        const string InterruptionIdKey = "InterruptionId";

        public EventBasedWaitForInterruptionExecution(Guid id) : base(id)
        {
        }

        protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps props, IExecutionCancellation executionCancellation)
        {
            // async wrapper
            await Task.CompletedTask;
            
            // Without a target there is no manual action to wait on, so Start completes instead of
            // returning Executing.
            return props.DeploymentTarget == null
                ? ExecutionOutcome.Complete() // Cannot wait for manual action
                : ExecutionOutcome.Executing();
        }

        protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            // async wrapper
            await Task.CompletedTask;
            
            switch (message)
            {
                // Only this event type is acted on; every other message falls to the default and
                // keeps the execution waiting.
                case ManualInterventionInterruptionSubmittedEvent manualInterventionInterruptionSubmittedEvent:
                    var interruption = MapFromInterruptionDtoToExecutionsInterruption.Map(manualInterventionInterruptionSubmittedEvent.InterruptionDto);
                    return ProcessInterruptionSubmission(props, interruption);
                default:
                    return ExecutionOutcome.Executing();
            }
        }

        static ExecutionOutcome ProcessInterruptionSubmission(DispatcherExecutionProps props, ExecutionsBaseInterruption interruption)
        {
            // The id is read from the action context each time an event arrives. The ! only quiets
            // the nullable warning and adds no runtime check.
            var interruptionId = props.ActionCommand.Action.Context[InterruptionIdKey]!;
            // Both the concrete type and the id must match. An intervention raised for another
            // action, or another interruption kind, falls through to Executing.
            if (interruption is ExecutionsManualInterventionInterruption manualIntervention && manualIntervention.Id.Value == interruptionId)
            {
                // Process intervention
                return new ManualActionHandlerResumptionCompleter().Complete(props.TaskLogForActionAndTarget,
                                                                             props.ActionCommand,
                                                                             props.StepExecutionProps.TagTesterFactory,
                                                                             manualIntervention);
            }
            
            return ExecutionOutcome.Executing();
        }
    }
}
