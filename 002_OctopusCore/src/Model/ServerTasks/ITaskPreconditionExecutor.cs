/*
 * Precondition handling for a server task: initialisation, a check of whether preconditions apply,
 * and execution that rolls every result into one.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Model.ServerTasks;

public interface ITaskPreconditionExecutor
{
    Task Initialize(ServerTask task, CancellationToken cancellationToken);
    Task<bool> RequiresPreconditionChecks(ServerTask task, CancellationToken cancellationToken);
    Task<RolledUpTaskPreconditionResult> Execute(ServerTask task, CancellationToken cancellationToken);
}
