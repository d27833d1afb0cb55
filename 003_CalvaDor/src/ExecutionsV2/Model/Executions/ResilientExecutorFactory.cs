/*
 * Produces an executor for any machine and script ticket without inspecting either, always
 * returning a new NoOpExecutor, whose upload and execution methods all throw.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public class ResilientExecutorFactory : IExecutorFactory
{
    public async Task<IExecutor> Create(ExecutionsMachine machine, ScriptTicket scriptTicket, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return new NoOpExecutor();
    }
}
