/*
 * Runs an action command against one deployment target asynchronously, with a task log and a
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public interface ITargetActionHandler
    {
        Task Execute(ActionCommand command, ExecutionsDeploymentTarget deploymentTarget, ITaskLog taskLog, CancellationToken cancellationToken);
    }
}
