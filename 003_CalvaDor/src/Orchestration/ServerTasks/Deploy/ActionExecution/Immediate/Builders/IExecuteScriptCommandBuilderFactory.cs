/*
 * Creates ExecuteScriptCommandBuilder instances from the Tentacle client library.
 */
using Octopus.Tentacle.Client.Scripts.Models.Builders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.Builders
{
    public interface IExecuteScriptCommandBuilderFactory
    {
        ExecuteScriptCommandBuilder Create();
    }
}
