/*
 * Inputs for a script output action execution: the action's dispatcher props and the output
 * actions to process. The task log factory is forwarded from the dispatcher props.
 */
using System.Collections.Generic;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution;

public record ScriptOutputActionExecutionProps(
    NewActionDispatcherExecutionProps NewActionDispatcherExecutionProps,
    IReadOnlyList<ScriptOutputAction> OutputActions)
{
    public ITaskLogFactory TaskLogFactory => NewActionDispatcherExecutionProps.TaskLogFactory;
}
