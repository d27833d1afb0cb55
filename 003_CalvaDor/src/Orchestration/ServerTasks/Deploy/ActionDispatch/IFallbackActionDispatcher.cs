/*
 * Another dispatch path for an action command to a deployment target that takes only a task log
 * and a cancellation token, with no handler resolver.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch
{
    public interface IFallbackActionDispatcher
    {
        Task Dispatch(ActionCommand command, ExecutionsDeploymentTarget deploymentTarget, ITaskLog taskLog, CancellationToken cancellationToken);
    }
}
