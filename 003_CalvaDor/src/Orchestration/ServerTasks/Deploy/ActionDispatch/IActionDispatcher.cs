/*
 * Sends an action command to a deployment target. It takes a per-target log, a root task log and
 * the resolver used to find the action's handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch
{
    public interface IActionDispatcher
    {
        /// <summary>
        /// guidanceExcludeCallback defaults to null and cancellationToken defaults to default,
        /// which is CancellationToken.None and can never be cancelled.
        /// </summary>
        Task Dispatch(ActionCommand command, ExecutionsDeploymentTarget executionsDeploymentTarget, ITaskLog targetLogContext, ITaskLog taskLogRoot, IActionHandlerResolver actionHandlerResolver, Action guidanceExcludeCallback = null, CancellationToken cancellationToken = default);
    }
}
