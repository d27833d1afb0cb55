/*
 * Declares a runner that executes a server task; the shorter overload forwards to the full one
 * with waitForCompletion set to false.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;

namespace CalvaDor.Orchestration.TaskQueue
{
    public interface IServerTaskRunner
    {
        Task Execute(ServerTask task, CancellationToken cancellationToken) => Execute(task, false, cancellationToken);

        Task Execute(ServerTask task, bool waitForCompletion, CancellationToken cancellationToken);
    }
}
