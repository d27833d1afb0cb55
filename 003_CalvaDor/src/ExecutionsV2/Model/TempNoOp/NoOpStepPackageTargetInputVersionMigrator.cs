/*
 * Fulfils the target input migration contract by doing nothing: the deployment target, handler,
 * manifest and variables are ignored and the inputs stay as they are. The method awaits an already
 * completed task, so it finishes synchronously and never checks the cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.DeploymentTarget;

namespace CalvaDor.ExecutionsV2.Model.TempNoOp;

public class NoOpStepPackageTargetInputVersionMigrator : IStepPackageTargetInputVersionMigrator
{
    public async Task UpdateInputsToRequiredVersion(
        ExecutionsDeploymentTarget deploymentTarget,
        IActionHandler handler,
        TargetManifest targetManifest,
        IActionAndTargetScopedVariables variablesSnapshot,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
}
