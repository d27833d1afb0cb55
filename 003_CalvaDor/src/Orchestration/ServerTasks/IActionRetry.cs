/*
 * Runs an action callback with retry, given the task log, target manifest, scoped variable
 * snapshot and planned action. The callback itself takes a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

namespace CalvaDor.Orchestration.ServerTasks;

public interface IActionRetry
{
    Task Execute(Func<CancellationToken, Task> callback, ITaskLog taskLog, TargetManifest targetManifest, IActionAndTargetScopedVariables variablesSnapshot,
        PlannedAction action, CancellationToken cancellationToken = default);
}
