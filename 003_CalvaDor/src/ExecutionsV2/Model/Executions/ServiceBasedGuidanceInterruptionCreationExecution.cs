/*
 * Raises a guidance interruption for a server task inside a unit of work. StartInternal resolves
 * InterruptionCreationForGuidanceService through the unit-of-work executor and passes it the
 * server task, related documents, action details and log correlation id. On success it stores the
 * new id in CreatedInterruptionId and completes. Any exception becomes a failed outcome and clears
 * ShouldWait. HandleInternal always throws.
 */
using Octopus.Core.ExecutionsV2.ServerTasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.MessageContracts.Diagnostics;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public class ServiceBasedGuidanceInterruptionCreationExecution : BaseGuidanceInterruptionCreationExecution
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    /// <summary>
    /// Each created instance gets a new random GUID as its id.
    /// </summary>
    public static ServiceBasedGuidanceInterruptionCreationExecution Create(IUnitOfWorkExecutor unitOfWorkExecutor) => new(
        new GuidanceInterruptionCreationExecutionId(Guid.NewGuid()), unitOfWorkExecutor);

    public ServiceBasedGuidanceInterruptionCreationExecution(GuidanceInterruptionCreationExecutionId id, IUnitOfWorkExecutor unitOfWorkExecutor) : base(id)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    protected override async Task<ExecutionOutcome> StartInternal(GuidanceInterruptionCreationExecutionProps props,
        IExecutionCancellation executionCancellation)
    {
        // The service is obtained inside the unit of work, and both the operation token and the
        // name StartInternal are handed to the executor.
        return await unitOfWorkExecutor.Execute<InterruptionCreationForGuidanceService, ExecutionOutcome>(
            async (interruptionCreationForGuidanceService, ct) =>
            {
                try
                {
                    // The second argument is always null. The flag after the action name is true
                    // only when CallbackOnExcludeGuidance is set.
                    var interruptionId = await interruptionCreationForGuidanceService.RaiseInterruption(
                        props.GuidanceInterruptionExecutionProps.ServerTaskId,
                        null,
                        props.GuidanceInterruptionExecutionProps.RelatedDocumentIds,
                        props.GuidanceInterruptionExecutionProps.WasLastAttempt,
                        props.GuidanceInterruptionExecutionProps.ActionName,
                        props.GuidanceInterruptionExecutionProps.CallbackOnExcludeGuidance is not null,
                        props.GuidanceInterruptionExecutionProps.ActionIsRequiredToRun,
                        props.GuidanceInterruptionExecutionProps.TaskLog.CorrelationId.ToCorrelationId(),
                        ct);

                    // Set only on success. On failure this stays at whatever value it held before.
                    CreatedInterruptionId =
                        new ExecutionsInterruptionId(interruptionId);
                    return ExecutionOutcome.Complete();
                }
                catch (Exception ex)
                {
                    // No interruption was created on this path, so ShouldWait is cleared before
                    // the failed outcome is returned.
                    ShouldWait = false;
                    return ExecutionOutcome.Failed(KnownExecutionError.Create(ex));
                }
            },
            executionCancellation.OperationCancellationToken,
            nameof(StartInternal));
    }

    /// <summary>
    /// Always throws; only StartInternal does the work here.
    /// </summary>
    protected override Task<ExecutionOutcome> HandleInternal(
        GuidanceInterruptionCreationExecutionProps props,
        IMessage message, IExecutionCancellation executionCancellation)
    {
        throw new InvalidOperationException("This should not happen! V1 executions pipeline should not get to here.");
    }
}
