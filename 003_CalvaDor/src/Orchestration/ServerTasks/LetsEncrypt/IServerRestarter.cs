/*
 * Schedules a restart for a process id within a task context and returns the response.
 */
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.LetsEncrypt
{
    public interface IServerRestarter
    {
        ServerRestartResponse ScheduleRestart(ITaskContext taskContext, ITaskLog taskLog, int processId);
    }
}
