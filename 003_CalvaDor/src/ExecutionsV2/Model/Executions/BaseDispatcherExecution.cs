/*
 * Abstract base for dispatcher executions run with DispatcherExecutionProps, holding the
 * dispatcher execution id and an optional DataVersion.
 */
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public abstract class BaseDispatcherExecution : CompletableGenericExecution<DispatcherExecutionProps>
{
    public DispatcherExecutionId Id { get; private set; }

    public byte[]? DataVersion { get; private set; }

    protected BaseDispatcherExecution(DispatcherExecutionId id)
    {
        Id = id;
    }
}
