using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Tentacle.Client.Scripts.Models.Builders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.Builders
{
    /// <summary>
    /// It is used to provide the serverTaskId to the command builder.
    /// </summary>
    internal class KubernetesTentacleExecuteScriptCommandBuilderFactory(ServerTaskId serverTaskId) : IExecuteScriptCommandBuilderFactory
    {
        public ExecuteScriptCommandBuilder Create() => new ExecuteKubernetesScriptCommandBuilder(serverTaskId.Value);
    }
}
