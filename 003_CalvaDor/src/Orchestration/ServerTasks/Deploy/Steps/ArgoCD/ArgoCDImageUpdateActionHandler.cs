using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

public class ArgoCDImageUpdateActionHandler : IServerActionHandler
{
    public async Task Execute(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        // Awaiting a task of nothing is so that the compiler doesn't complain about *await isn't used..* but so we don't have to add a conditional check in or a pragma
        await Task.CompletedTask;
        // Both lines are logged before the throw so the task log says what to replace the step
        // with. The exception then fails the step.
        taskLog.Error("This step has been deprecated");
        taskLog.Error("Please delete this step from your deployment process and replace it with \"Update Argo CD Application Image Tags\"");
        throw new Exception("This step has been deprecated");
    }
}
