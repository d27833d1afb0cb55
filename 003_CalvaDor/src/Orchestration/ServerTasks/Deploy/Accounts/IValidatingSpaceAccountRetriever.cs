/*
 * Looks up a space account by a string that may be either its ID or its name. It checks the
 * account's scope against an environment, a parent environment and action-and-target scoped
 * variables. It returns the SpaceAccount and logs to the task log.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Accounts.Spaces;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts
{
    public interface IValidatingSpaceAccountRetriever
    {
        Task<SpaceAccount> GetByIdOrNameAndValidateScope(string accountIdOrName, DeploymentEnvironmentId environmentId, DeploymentEnvironmentId parentEnvironmentId, IActionAndTargetScopedVariables variableDictionary, ITaskLog taskLog, CancellationToken ctx);
    }
}
