/*
 * Hands out a fresh shell-script command builder per call, bound to the server task id value and
 * the isolation level given at construction, FullIsolation by default.
 */
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Tentacle.Client.Scripts.Models.Builders;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.Builders
{
    public class ExecuteShellScriptCommandBuilderFactory(ServerTaskId serverTaskId, ScriptIsolationLevel defaultIsolationLevel = ScriptIsolationLevel.FullIsolation) : IExecuteScriptCommandBuilderFactory
    {
        public ExecuteScriptCommandBuilder Create() => new ExecuteShellScriptCommandBuilder(serverTaskId.Value, defaultIsolationLevel);
    }
}
