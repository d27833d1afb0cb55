/*
 * Handles obsolete actions by failing them. Both the target-based and the server-side Execute
 * throw NotSupportedException naming the action's type, so any run that reaches such an action
 * ends that action with this error.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class ObsoleteActionHandler : ITargetActionHandler, IServerActionHandler
{
    public async Task Execute(ActionCommand command, ExecutionsDeploymentTarget deploymentTarget,
        ITaskLog taskLog, CancellationToken cancellationToken)
    {
        // Awaiting a completed task keeps the method async, so the exception is carried in the
        // returned Task instead of being thrown at call time.
        await Task.CompletedTask;
        throw new NotSupportedException($"The action type {command.Action.ActionType} appears to be an obsolete action that is no longer supported. Old deployments that have snapshotted this action type will not run correctly, but new deployments should be successful.");
    }

    /// <summary>
    /// Server-side variant for actions with no deployment target, with the same message and
    /// behaviour.
    /// </summary>
    public async Task Execute(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        throw new NotSupportedException($"The action type {command.Action.ActionType} appears to be an obsolete action that is no longer supported. Old deployments that have snapshotted this action type will not run correctly, but new deployments should be successful.");
    }
}
