/*
 * Creates an IExecutor for the built-in worker asynchronously, needing no machine or script
 * ticket.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution
{
    public interface IBuiltInWorkerExecutorFactory
    {
        Task<IExecutor> Create(CancellationToken cancellationToken);
    }
}
