/*
 * Waits for a guidance interruption to be answered and records the answer. StartInternal returns
 * Complete at once when the props say no wait is needed, and fails when no interruption id is
 * present. Otherwise it polls the guidance service until the interruption completes, maps the
 * service's result and stores it in Outcome. Message handling always throws.
 */
using System;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.ServerTasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.GuidedFailure;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public class ServiceBasedWaitForGuidanceInterruptionExecution : BaseWaitForGuidanceInterruptionExecution
{
    readonly WaitForGuidanceInterruptionService waitForGuidanceInterruptionService;

    /// <summary>
    /// Gives each execution a fresh WaitForGuidanceInterruptionExecutionId and returns it as the
    /// base type.
    /// </summary>
    public static BaseWaitForGuidanceInterruptionExecution Create(WaitForGuidanceInterruptionService waitForGuidanceInterruptionService) => new ServiceBasedWaitForGuidanceInterruptionExecution(new WaitForGuidanceInterruptionExecutionId(), waitForGuidanceInterruptionService);

    public ServiceBasedWaitForGuidanceInterruptionExecution(WaitForGuidanceInterruptionExecutionId id, WaitForGuidanceInterruptionService waitForGuidanceInterruptionService)
        : base(id) =>
        this.waitForGuidanceInterruptionService = waitForGuidanceInterruptionService;

    protected override async Task<ExecutionOutcome> StartInternal(GuidanceWaitForInterruptionExecutionProps props, IExecutionCancellation executionCancellation)
    {
        // Checked before the id, so a missing interruption is not an error when no wait is
        // required.
        if (!props.ShouldWait)
        {
            return ExecutionOutcome.Complete();
        }
        if (props.InterruptionId is null)
        {
            // Fails instead of throwing, so the caller gets a failed outcome with a general error.
            return ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError("Waiting for interruption to be submitted, but interruption has not been created"));
        }
        // The polled guidance result is written to Outcome as a side effect, while the value
        // returned here is the outcome built by the non-resilient wrapper around the lambda.
        return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(
            async ct => { Outcome = MapFromGuidanceOutcomeToExecutionsGuidanceOutcome.Map(await waitForGuidanceInterruptionService.PollUntilInterruptionCompleted(props.InterruptionId.Value, props.GuidanceInterruptionExecutionProps.TaskLog, ct)); }, executionCancellation.OperationCancellationToken);
    }

    protected override Task<ExecutionOutcome> HandleInternal(GuidanceWaitForInterruptionExecutionProps props, NServiceBus.IMessage message, IExecutionCancellation executionCancellation)
    {
        // Always throws.
        throw new InvalidOperationException("This should not happen! V1 executions pipeline should not get to here.");
    }
}
