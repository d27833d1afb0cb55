/*
 * Handles a transient error detected service bus event under an execution cancellation and returns
 * an execution outcome.
 */
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public interface ITransientErrorDetectedHandler
{
    Task<ExecutionOutcome> Handle(TransientErrorDetectedServiceBusEvent transientErrorDetectedServiceBusEvent, IExecutionCancellation executionCancellation);
}
