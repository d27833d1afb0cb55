/*
 * Abstract base for command executions. It fixes the CommandExecutionId at construction. Each
 * subclass must supply its action result through GetActionResultOrThrow, which may throw instead
 * of returning.
 */
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;

namespace CalvaDor.ExecutionsV2.Model.Executions.CommandExecution;

public abstract class BaseCommandExecution : CompletableGenericExecution<NewActionDispatcherExecutionProps>
{
    public CommandExecutionId Id { get; private set; }
    public byte[] DataVersion { get; private set; }

    public abstract ExecutionsActionResult GetActionResultOrThrow();

    protected BaseCommandExecution(CommandExecutionId id)
    {
        Id = id;
    }
}
