/*
 * Loads, for a given server task, the data that compatibility rules inspect. This covers the
 * manifest variable set, process, environment and its id, retention period, guided-failure
 * setting, connectivity policy, package actions, and the machines deployed to by the most recent
 * successful similar task. Every call is asynchronous and takes the server task plus a
 * cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

public interface ICompatibilityDetectorServerTaskDataProvider
{
    Task<VariableSet> GetManifestVariableSet(ServerTask serverTask, CancellationToken cancellationToken);
    /// <summary>
    /// The nullable return types mean callers must handle a task that has no process, environment,
    /// retention period, guided-failure value or connectivity policy.
    /// </summary>
    Task<IProcess?> GetProcess(ServerTask serverTask, CancellationToken cancellationToken);
    Task<DeploymentEnvironmentId?> GetEnvironmentId(ServerTask serverTask, CancellationToken cancellationToken);
    Task<DeploymentEnvironmentBase?> GetEnvironment(ServerTask serverTask, CancellationToken cancellationToken);
    Task<RetentionPeriod?> GetRetentionPeriod(ServerTask serverTask, CancellationToken cancellationToken);
    Task<bool?> GetGuidedFailure(ServerTask serverTask, CancellationToken cancellationToken);
    /// <summary>
    /// Both parts of the returned tuple are nullable, so callers check the machine ids and the id
    /// of the source task separately.
    /// </summary>
    Task<(ReferenceCollection? machineIds, ServerTaskId? serverTaskId)> DeployedToMachineIdsOfMostRecentSuccessfulSimilarTask(ServerTask serverTask, CancellationToken cancellationToken);
    Task<DeploymentConnectivityPolicy?> GetConnectivityPolicy(ServerTask serverTask, CancellationToken cancellationToken);
    Task<List<DeploymentAction>> GetPackageActions(ServerTask serverTask, CancellationToken cancellationToken);
}
