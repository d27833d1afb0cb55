/*
 * Gets, asynchronously, the process that a server task runs.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Features.ServerTasks;

public interface IServerTaskProcessProvider
{
    Task<IProcess> GetProcess(ServerTask serverTask, CancellationToken cancellationToken);
}
