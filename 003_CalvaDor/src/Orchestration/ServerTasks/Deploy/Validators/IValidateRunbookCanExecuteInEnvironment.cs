/*
 * Asynchronously validates a runbook for a tenant and an environment, using a query executor
 * passed with each call, and completes with no result value.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Validators
{
    public interface IValidateRunbookCanExecuteInEnvironment
    {
        Task Validate(IOctopusQueryExecutor queryExecutor, Runbook runbook, Tenant tenant, DeploymentEnvironmentBase environment, CancellationToken cancellationToken);
    }
}
