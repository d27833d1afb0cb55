/*
 * Runs a raw shell command. It builds the command, copies its scripts into a new ScriptCollection
 * and runs them through the executor as raw scripts with no extra files. Output variables declared
 * on the builder are then added to the executor's result before it is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;

public class RawShellCommandExecutor : IRawShellCommandExecutor
{
    private readonly IExecutor executor;
    private readonly ITaskLog taskLog;
    private readonly ScriptOutputActionHandler serviceMessageHandler;

    public RawShellCommandExecutor(IExecutor executor, ITaskLog taskLog, ScriptOutputActionHandler serviceMessageHandler)
    {
        this.taskLog = taskLog;
        this.executor = executor;
        this.serviceMessageHandler = serviceMessageHandler;
    }

    public async Task<IActionHandlerResult> Execute(IRawShellCommandBuilder builder,CancellationToken cancellationToken)
    {
        var command = builder.Build();
        var scriptCollection = new ScriptCollection(command.Scripts);
        
        // true marks the scripts as raw, and the empty list means no data files are sent with
        // them.
        var result = await executor.ExecuteRawScript(scriptCollection, [],
                true, taskLog, cancellationToken, serviceMessageHandler, command.IsolationMutexTimeout,
                kubernetesScriptPodServiceAccountName: command.KubernetesScriptPodServiceAccountName);
        
        // With no output variables the result is returned untouched, so the cast below is reached
        // only when there is something to add.
        if (command.OutputVariables.Count == 0) return result;
        
        // Adding output variables needs the concrete ActionHandlerResult, so the executor's result
        // is used as that type here. The variables are then added in the order they were declared.
        var handlerResult = (ActionHandlerResult)result;
        command.OutputVariables.ForEach(z => handlerResult.AddOutputVariable(z));
        return handlerResult;
    }
}
