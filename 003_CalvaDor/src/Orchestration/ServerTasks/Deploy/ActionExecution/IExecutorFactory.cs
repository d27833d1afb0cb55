/*
 * Creates an IExecutor for a machine and script ticket asynchronously. The executor is
 * IDisposable, so the caller that receives it must dispose it.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution
{
    public interface IExecutorFactory
    {
        Task<IExecutor> Create(ExecutionsMachine machine,
            ScriptTicket scriptTicket,
            CancellationToken cancellationToken);
    }
}
