/*
 * Executes an action command asynchronously, with a task log for output.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IServerActionHandler
{
    Task Execute(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken);
}
