/*
 * Contract for a check that decides whether a server task may run now, must wait or fails;
 * Initialise is optional and by default does nothing.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Tasks
{
    public interface ITaskPrecondition
    {
        string PreconditionName { get; }
        Task<bool> AppliesTo(ServerTask task, CancellationToken cancellationToken);
        Task<TaskPreconditionCheckResult> Check(ServerTask task, CancellationToken cancellationToken);

        Task Initialise(ServerTask task, CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
