/*
 * Handles script-output service messages for an action command. It lists the message names it
 * supports and runs one ScriptOutputAction against the target-manifest variables.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;

public interface IActionCommandServiceMessageOrchestrator
{
    IReadOnlyCollection<string> SupportedMessageNames { get; }

    /// <summary>
    /// Unlike IServiceMessageOrchestrator.Execute, this also takes the deploying user, the
    /// connectivity policy and the manifest variable set ID, and it returns a
    /// ScriptOutputActionProcessResult instead of a bare Task.
    /// </summary>
    Task<ScriptOutputActionProcessResult> Execute(ScriptOutputAction action,
        VariableCollection targetManifestVariables,
        UserId deployedByUserId,
        DeploymentConnectivityPolicy executionConnectivityPolicy,
        string manifestVariableSetId,
        ITaskLog taskLog,
        CancellationToken cancellationToken);
}
