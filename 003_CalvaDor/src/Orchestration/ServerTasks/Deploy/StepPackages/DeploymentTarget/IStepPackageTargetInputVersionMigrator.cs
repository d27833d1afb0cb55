/*
 * Declares one asynchronous call that takes a deployment target, an action handler, its
 * TargetManifest and a variables snapshot scoped to the action and target. The call returns only a
 * Task, so any result must surface through the objects passed in.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.DeploymentTarget;

public interface IStepPackageTargetInputVersionMigrator
{
    Task UpdateInputsToRequiredVersion(ExecutionsDeploymentTarget deploymentTarget, IActionHandler handler, TargetManifest targetManifest, IActionAndTargetScopedVariables variablesSnapshot, ITaskLog taskLog, CancellationToken cancellationToken);
}
