/*
 * Hands out task logs from a fixed pair chosen at construction. The public constructor uses one
 * log as both the current and the root log, so both peek methods return the same instance.
 */
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model;

public class PreloadedTaskLogStackFactory : ITaskLogStackFactory
{
    readonly ITaskLog taskLog;
    readonly ITaskLog rootTaskLog;

    public PreloadedTaskLogStackFactory(ITaskLog rootTaskLog) : this(rootTaskLog, rootTaskLog) { }

    PreloadedTaskLogStackFactory(ITaskLog rootTaskLog, ITaskLog taskLog)
    {
        this.rootTaskLog = rootTaskLog;
        this.taskLog = taskLog;
    }

    public ITaskLog PeekTaskLog()
    {
        return taskLog;
    }

    public ITaskLog PeekRootTaskLog()
    {
        return rootTaskLog;
    }
}
