/*
 * Supports ad hoc script tasks and is visible only inside this assembly. It collects script and
 * property variables into a shared variable collection, loads the script body with its syntax, and
 * resolves workers and deployment targets with logging. It then runs the script against a machine.
 * Two Ensure methods check preconditions before a run.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.AdHocScript;

internal interface IAdHocScriptTaskService
{
    Task CollectScriptProperties(
        VariableCollection variables,
        CancellationToken cancellationToken);
    Task<(ScriptSyntax Syntax, string Body)> LoadScript(CancellationToken cancellationToken);
    Task CollectVariables(VariableCollection variables, Machine machine, CancellationToken cancellationToken);
    Task CollectPropertyVariables(VariableCollection variables, CancellationToken cancellationToken);
    /// <summary>
    /// The generic constraint lets this one method run against any Machine type, using variables
    /// that were collected earlier.
    /// </summary>
    Task RunScript<T>(T target, VariableCollection variables, ITaskLog taskLog, CancellationToken cancellationToken) where T : Machine;
    Task EnsureBuiltInWorkerEnabled(CancellationToken cancellationToken);
    void EnsureNotRunningOnOctopusCloud();
    Task<IEnumerable<Worker>> LoadWorkers(List<Worker> workers, ITaskLog taskLog, CancellationToken cancellationToken);
    Task<List<DeploymentTarget>> LoadDeploymentTargets(ITaskLog taskLog, CancellationToken ct);
}
