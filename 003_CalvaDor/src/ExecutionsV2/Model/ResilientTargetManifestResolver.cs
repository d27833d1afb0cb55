/*
 * Resolves the manifest for an action command on one target. It hands the injected tag tester
 * factory, the task log and the target to the command, which builds the manifest.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model;

internal class ResilientTargetManifestResolver : ITargetManifestResolver
{
    private readonly BaseTagTesterFactory tagTesterFactory;

    public ResilientTargetManifestResolver(BaseTagTesterFactory tagTesterFactory)
    {
        this.tagTesterFactory = tagTesterFactory;
    }

    public async Task<TargetManifest> ResolveForActionCommandAndTarget(ActionCommand actionCommand,
        ExecutionsDeploymentTarget targetContext,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        // No asynchronous work is done, so the method completes synchronously.
        await Task.CompletedTask;
        return actionCommand.GetTargetManifest(tagTesterFactory, taskLog, targetContext);
    }
}
