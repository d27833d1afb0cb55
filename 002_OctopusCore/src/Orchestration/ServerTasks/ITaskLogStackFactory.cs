/*
 * Gives access to the current task log and to the root task log.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Orchestration.ServerTasks;

public interface ITaskLogStackFactory
{
    ITaskLog PeekTaskLog();
    ITaskLog PeekRootTaskLog();
}
