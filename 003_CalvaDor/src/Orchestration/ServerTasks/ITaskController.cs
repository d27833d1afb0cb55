/*
 * Executes a task controller asynchronously with a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Orchestration.ServerTasks;

public interface ITaskController
{
    Task Execute(CancellationToken cancellationToken);
}
