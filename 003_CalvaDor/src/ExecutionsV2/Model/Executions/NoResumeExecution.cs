/*
 * Provides an action-resumption execution that never resumes and finishes immediately:
 * ShouldResume answers false, and both the start and message-handling hooks return a completed
 * outcome without using their props or messages.
 */
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.Model.Executions;

// An execution where the execution is not resumed.
public class NoResumeExecution : ActionResumptionExecution
{
    public NoResumeExecution(GuidanceExecutionId guidanceExecutionId) : base(guidanceExecutionId)
    {
    }

    public override async Task<bool> ShouldResume(
        ActionCommand actionCommand,
        IExecutionCancellation executionCancellation)
    {
        // Awaiting an already completed task only satisfies the async signature; the method
        // finishes synchronously.
        await Task.CompletedTask;
        return false;
    }

    protected override async Task<ExecutionOutcome> StartInternal(
        ActionResumptionExecutionProps props,
        IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        return ExecutionOutcome.Complete();
    }

    protected override async Task<ExecutionOutcome> HandleInternal(
        ActionResumptionExecutionProps props,
        IMessage message,
        IExecutionCancellation executionCancellation)
    {
        // Any incoming message is ignored, and the outcome is Complete whatever its type.
        await Task.CompletedTask;
        return ExecutionOutcome.Complete();
    }
}
