/*
 * Processes a batch of script output actions asynchronously and returns a
 * ScriptOutputActionProcessResult. Each call receives the target's manifest variables, the user
 * the execution runs as, the deployment connectivity policy, the manifest variable set id and the
 * task log to write to, plus a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Variables;

namespace Octopus.Core.Orchestration.ServerTasks.Deploy.ActionDispatch;

public interface IActionCommandServiceMessageProcessor
{
    Task<ScriptOutputActionProcessResult> Process(IReadOnlyList<ScriptOutputAction> outputActions,
                                                  VariableCollection targetManifestVariables,
                                                  UserId executionUserId,
                                                  Core.ExecutionsV2.Connectivity.DeploymentConnectivityPolicy executionConnectivityPolicy,
                                                  string manifestVariableSetId,
                                                  ITaskLog taskLog,
                                                  CancellationToken cancellationToken);
}
