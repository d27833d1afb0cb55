/*
 * Contract for an execution driven by props: Start begins it, Handle processes an incoming
 * NServiceBus message, and both return an execution outcome.
 */
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public interface IGenericExecution<in TProps>
{
    Task<ExecutionOutcome> Start(
        TProps props,
        IExecutionCancellation executionCancellation);

    Task<ExecutionOutcome> Handle(
        TProps props,
        IMessage message,
        IExecutionCancellation executionCancellation);
}
