/*
 * Finishes at once without running anything: starting and handling both report Complete, and the
 * result is a plain success.
 */
using NServiceBus;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;

namespace CalvaDor.ExecutionsV2.Model.Executions.CommandExecution;

public class NoOpCommandExecution : BaseCommandExecution
{
    private NoOpCommandExecution(CommandExecutionId id) : base(id)
    {
    }

    public static NoOpCommandExecution Create()
    {
        return new NoOpCommandExecution(new CommandExecutionId());
    }

    protected override async Task<ExecutionOutcome> StartInternal(NewActionDispatcherExecutionProps props, IExecutionCancellation executionCancellation)
    {
        return await Task.FromResult(ExecutionOutcome.Complete());
    }

    protected override async Task<ExecutionOutcome> HandleInternal(NewActionDispatcherExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
    {
        return await Task.FromResult(ExecutionOutcome.Complete());
    }

    /// <summary>
    /// There is no completion check here, unlike the other executions, because there is no state
    /// that could be incomplete or failed.
    /// </summary>
    public override ExecutionsActionResult GetActionResultOrThrow()
    {
        return ExecutionsActionResult.FromSuccess();
    }
}
