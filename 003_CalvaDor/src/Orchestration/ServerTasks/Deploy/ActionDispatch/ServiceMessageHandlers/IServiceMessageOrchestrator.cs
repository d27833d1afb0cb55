/*
 * Runs a ScriptOutputAction against a variable collection, and lists the service message names an
 * implementation handles.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;

public interface IServiceMessageOrchestrator
{
    /// <summary>
    /// A caller can match an incoming message name against this collection before calling Execute.
    /// </summary>
    IReadOnlyCollection<string> SupportedMessageNames { get; }
    Task Execute(ScriptOutputAction action, VariableCollection variables, ITaskLog taskLog, CancellationToken cancellationToken);
}
