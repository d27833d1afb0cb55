/*
 * Runs an action callback under guidance, given the action's name, whether it must run, a task log
 * and an optional callback for when the action is excluded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IGuidance
{
    Task Execute(
        Func<CancellationToken, Task> callback,
        string actionName,
        bool actionIsRequiredToRun,
        ITaskLog taskLog,
        Action? callbackOnExclude = null,
        CancellationToken cancellationToken = default);
}
