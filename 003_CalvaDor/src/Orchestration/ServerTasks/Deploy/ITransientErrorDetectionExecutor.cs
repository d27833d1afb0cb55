/*
 * Runs an action under an ExecutionPlan with transient error detection. The action is a delegate
 * that takes a CancellationToken and returns a Task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public interface ITransientErrorDetectionExecutor
    {
        /// <summary>
        /// The two overloads differ only in the target type. A call with no target argument can
        /// only bind to this one, whose DeploymentTarget defaults to null.
        /// </summary>
        Task Execute(Func<CancellationToken, Task> action, ExecutionPlan plan, ITaskLog taskLog, CancellationToken cancellationToken, DeploymentTarget deploymentTarget = null);
        Task Execute(Func<CancellationToken, Task> action, ExecutionPlan plan, ITaskLog taskLog, CancellationToken cancellationToken, ExecutionsDeploymentTarget deploymentTarget);
    }
}
