/*
 * Decides whether a failed action should be retried by calling Guidance.ShouldRetryExecution
 * directly. The call runs inside a non-resilient outcome wrapper, and the decision is stored in
 * Result. The constructor gives the base class a random external interruption id, plus a creation
 * execution and a wait execution. The creation execution shares this instance's unit-of-work
 * executor. Handle is not supported.
 */
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.GuidedFailure;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using NServiceBus;
using Octopus.Core.ExecutionsV2.ServerTasks;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public class ServiceBasedGuidanceInterruptionExecution : BaseGuidanceInterruptionExecution
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    /// <summary>
    /// A new external id string is generated per instance from a random GUID.
    /// </summary>
    public ServiceBasedGuidanceInterruptionExecution(InterruptionExecutionId id, KnownExecutionError executionError, IUnitOfWorkExecutor unitOfWorkExecutor, WaitForGuidanceInterruptionService waitForGuidanceInterruptionService)
        : base(id, new ExternalInterruptionId(Guid.NewGuid().ToString()), ServiceBasedGuidanceInterruptionCreationExecution.Create(unitOfWorkExecutor), ServiceBasedWaitForGuidanceInterruptionExecution.Create(waitForGuidanceInterruptionService), executionError)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public override async Task<ExecutionOutcome> Start(GuidanceInterruptionExecutionProps interruptionExecutionProps, IExecutionCancellation executionCancellation)
    {
        // The token given to the lambda comes from the caller's operation cancellation token.
        return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(async ct =>
            {
                // Receives the stored execution error as its known exception, along with the
                // action and task details from the props.
                var shouldRetry = await Guidance.ShouldRetryExecution(unitOfWorkExecutor,
                    interruptionExecutionProps.ServerTaskId,
                    interruptionExecutionProps.RelatedDocumentIds,
                    ExecutionError.GetKnownExecutionException(),
                    interruptionExecutionProps.ActionName,
                    interruptionExecutionProps.ActionIsRequiredToRun,
                    interruptionExecutionProps.CallbackOnExcludeGuidance,
                    interruptionExecutionProps.TaskLog,
                    interruptionExecutionProps.WasLastAttempt,
                    ct);
                // True maps to RetryExecution and false maps to Complete; no other result is
                // produced here.
                Result = shouldRetry ? GuidanceInterruptionExecutionResult.RetryExecution : GuidanceInterruptionExecutionResult.Complete;
            },
            executionCancellation.OperationCancellationToken);
    }

    public override Task<ExecutionOutcome> Handle(GuidanceInterruptionExecutionProps props,
        IMessage message,
        IExecutionCancellation executionCancellation)
    {
        // Always throws; Start is the only supported entry point.
        throw new NotSupportedException("This should never happen! This class is a V1 execution pipeline specific, which should never call Handle");
    }
}
