/*
 * Declares two contracts. One enters and exits maintenance mode only when required. The other sets
 * a node's drain flag and waits for the node's other tasks to finish.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Configuration;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Migrations.Util;

public interface IMaintenanceModeHelper
{
    Task<bool> EnterMaintenanceModeIfRequired(CancellationToken cancellationToken);
    /// <summary>
    /// previousMaintenanceModeValue is optional and defaults to null. Its type matches the bool
    /// returned by EnterMaintenanceModeIfRequired.
    /// </summary>
    Task ExitMaintenanceModeIfRequired(CancellationToken cancellationToken, bool? previousMaintenanceModeValue = null);
}

public interface INodeMaintenanceModeHelper
{
    void SetDrain(bool shouldDrain);
    Task WaitForOtherTasksToFinish(ITaskContext taskContext, ITaskLog taskLog, CancellationToken cancellationToken);
    /// <summary>
    /// Overload for callers without a task context: logging goes through logVerbose, and
    /// executingTaskId defaults to an empty string.
    /// </summary>
    Task WaitForOtherTasksToFinish(Action<string> logVerbose, CancellationToken cancellationToken, string executingTaskId = "");
}
