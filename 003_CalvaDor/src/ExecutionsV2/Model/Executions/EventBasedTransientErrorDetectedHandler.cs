/*
 * Completes at once and sends the same TransientErrorDetectedServiceBusEvent it was given as an
 * outgoing message. It does not inspect the event or use the cancellation.
 */
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class EventBasedTransientErrorDetectedHandler : ITransientErrorDetectedHandler
    {
        public async Task<ExecutionOutcome> Handle(TransientErrorDetectedServiceBusEvent transientErrorDetectedServiceBusEvent, IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask;
            return ExecutionOutcome.Complete().WithMessages(transientErrorDetectedServiceBusEvent);
        }
    }
}
