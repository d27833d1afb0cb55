/*
 * Resume handler for server actions that never resume: ShouldResume always answers false, and
 * Resume throws, so callers must check ShouldResume first.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class NoResumeHandler : IServerResumeActionHandler
{
    public async Task<bool> ShouldResume(ActionCommand command, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return false;
    }

    public async Task Resume(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        throw new NotImplementedException("This should never resume");
    }
}
