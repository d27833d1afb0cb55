/*
 * Runs a planned sync action. It evaluates the action's variables, then hands them and the
 * triggering action's name to the sync executor. Variables are evaluated before the check, and a
 * missing triggering action name throws InvalidOperationException that names the action type, so
 * no sync starts.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Features.Tags;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

public class TriggerArgoCDSyncActionHandler : IServerActionHandler
{
    private readonly TagTesterFactory tagTesterFactory;
    private readonly IArgoCDSyncExecutor executor;

    public TriggerArgoCDSyncActionHandler(IArgoCDSyncExecutor executor, TagTesterFactory tagTesterFactory)
    {
        this.tagTesterFactory = tagTesterFactory;
        this.executor = executor;
    }

    public async Task Execute(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var variables = command.EvaluateVariables(tagTesterFactory);

        if (command.Action.TriggeringActionName == null)
            throw new System.InvalidOperationException("Action (" + command.Action.ActionType +
                                                       ") must have a " + nameof(command.Action.TriggeringActionName) + ".");


        await executor.TriggerSync(variables, command.Action.TriggeringActionName, taskLog, cancellationToken);
    }
}
