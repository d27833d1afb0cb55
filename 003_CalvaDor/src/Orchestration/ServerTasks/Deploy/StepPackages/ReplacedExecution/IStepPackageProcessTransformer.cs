/*
 * Declares one asynchronous call that takes deployment steps and a VariableSet and returns a tuple
 * of steps and a VariableCollection, so the variables come back in a different type from the one
 * passed in.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.ReplacedExecution;

public interface IStepPackageProcessTransformer
{
    Task<(IReadOnlyList<DeploymentStep> steps, VariableCollection variables)> TransformStepPackageSteps(IReadOnlyList<DeploymentStep> steps, VariableSet variables, ITaskLog taskLog, CancellationToken cancellationToken);
}
