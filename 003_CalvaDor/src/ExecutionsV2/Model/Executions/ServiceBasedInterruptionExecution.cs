/*
 * Interruption execution that asks Guidance.ShouldRetryExecution whether a failed action should be
 * retried and stores the answer in IsInterruptionOutcomeRetryExecution. Start is the only
 * supported entry point; Handle always throws, so this class only works where messages are never
 * delivered to it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public class ServiceBasedInterruptionExecution : BaseInterruptionExecution
{
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ServiceBasedInterruptionExecution(InterruptionExecutionId id, KnownExecutionError executionError, IUnitOfWorkExecutor unitOfWorkExecutor, ProcessExecutionId processExecutionId) : base(id, executionError, processExecutionId)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    protected override async Task<ExecutionOutcome> StartInternal(InterruptionExecutionProps interruptionExecutionProps, IExecutionCancellation executionCancellation)
    {
        // The guidance call is wrapped as a non-resilient outcome and receives the operation
        // cancellation token. It is given the unit-of-work executor, the task and action details
        // from the props, and the exception derived from the stored known error. The lambda
        // assigns the retry decision as a side effect, so the flag is set only after the call
        // returns.
        return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(
            async ct => IsInterruptionOutcomeRetryExecution = await Guidance.ShouldRetryExecution(unitOfWorkExecutor,
                interruptionExecutionProps.ServerTaskId,
                interruptionExecutionProps.RelatedDocumentIds,
                ExecutionError.GetKnownExecutionException(),
                interruptionExecutionProps.ActionName,
                interruptionExecutionProps.ActionIsRequiredToRun,
                interruptionExecutionProps.CallbackOnExcludeGuidance,
                interruptionExecutionProps.TaskLog,
                interruptionExecutionProps.WasLastAttempt,
                ct),
            executionCancellation.OperationCancellationToken);
    }

    protected override Task<ExecutionOutcome> HandleInternal(InterruptionExecutionProps props, NServiceBus.IMessage message, IExecutionCancellation executionCancellation)
    {
        throw new System.NotSupportedException("This should never happen! This class is a V1 execution pipeline specific, which should never call Handle");
    }
}
