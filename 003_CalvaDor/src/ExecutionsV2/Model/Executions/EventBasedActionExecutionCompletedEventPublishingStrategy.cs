/*
 * Reports that an action execution has finished by publishing a message instead of handling it
 * here. Publish puts the execution id and type, project, action, machine, correlation id and
 * failed flag into an ActionExecutionCompletedServiceBusEvent. It then returns a Complete outcome
 * that carries this event, so whoever processes the outcome sends the message.
 */
#nullable enable
using System;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class EventBasedActionExecutionCompletedEventPublishingStrategy : IActionExecutionCompletedEventPublishingStrategy
    {
        public async Task<ExecutionOutcome> Publish(ModellingExecutionId executionId,
                                                    ExecutionType executionType,
                                                    ProjectId? projectId,
                                                    string actionId,
                                                    string actionType,
                                                    MachineId? machineId,
                                                    CorrelationId correlationId,
                                                    bool failed,
                                                    IExecutionCancellation executionCancellation)
        {
            // Satisfies the async signature; no work here is awaited.
            await Task.CompletedTask;

            var @event = new ActionExecutionCompletedServiceBusEvent(executionId,
                                                                     executionType,
                                                                     projectId,
                                                                     actionId,
                                                                     actionType,
                                                                     machineId,
                                                                     correlationId,
                                                                     failed);

            // The outcome is Complete even when failed is true; the failure appears only in the
            // event's flag.
            return ExecutionOutcome.Complete().WithMessages(@event);
        }
    }
}
