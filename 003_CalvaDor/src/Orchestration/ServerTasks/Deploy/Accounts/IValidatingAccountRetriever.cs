/*
 * Declares two asynchronous lookups of a space account by ID. Each takes an environment, a parent
 * environment, scoped variables, a cancellation token and an optional task log. The second also
 * returns an AccountReadModel, which may be null.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Accounts.Spaces;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;

public interface IValidatingAccountRetriever
{
    Task<SpaceAccount> GetAndValidateScope(string accountId, DeploymentEnvironmentId? environmentId, DeploymentEnvironmentId? parentEnvironmentId, IActionAndTargetScopedVariables variableDictionary, CancellationToken ctx, ITaskLog? logger = null);
    Task<(SpaceAccount Account, AccountReadModel? AccountReadModel)> GetWithReadModelAndValidateScope(string accountId, DeploymentEnvironmentId? environmentId, DeploymentEnvironmentId? parentEnvironmentId, IActionAndTargetScopedVariables variableDictionary, CancellationToken ctx, ITaskLog? logger = null);
}
