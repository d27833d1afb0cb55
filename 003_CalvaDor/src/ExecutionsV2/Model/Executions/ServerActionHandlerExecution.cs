/*
 * Abstract base for action handler executions that run with dispatcher props, adding a Guid id
 * that subclasses set.
 */
namespace CalvaDor.ExecutionsV2.Model.Executions;

using System;

public abstract class ServerActionHandlerExecution : CompletableGenericExecution<DispatcherExecutionProps>
{
    public Guid Id { get; protected set; }

    protected ServerActionHandlerExecution()
    {
    }
}
