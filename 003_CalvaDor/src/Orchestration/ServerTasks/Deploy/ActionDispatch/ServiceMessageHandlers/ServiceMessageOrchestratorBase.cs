/*
 * Base for service-message orchestrators. It supplies a unit-of-work executor, helpers that turn
 * environment or tenant ids-or-names into typed ids, and verbose logging of a script output
 * action. Each helper runs one query through the executor, filters by id or name, materialises the
 * list and then maps the stored ids into typed identifiers. Subclasses may override the logging to
 * change what gets written.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Tenants;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers
{
    public abstract class ServiceMessageOrchestratorBase
    {
        protected readonly IUnitOfWorkExecutor UnitOfWorkExecutor;

        protected ServiceMessageOrchestratorBase(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            UnitOfWorkExecutor = unitOfWorkExecutor;
        }

        protected async Task<DeploymentEnvironmentId[]> GetEnvironmentIds(string[] environmentIdOrNames, CancellationToken cancellationToken)
        {
            // ToListAsync loads every match inside the executor's callback; the id mapping below
            // runs afterwards on that list.
            var environments = await UnitOfWorkExecutor.Execute<IOctopusQueryExecutor, List<DeploymentEnvironmentBase>>(
                async (queryExecutor, ct) => await queryExecutor.Query<DeploymentEnvironmentBase>()
                                                                .FilterByIdOrName(environmentIdOrNames).ToListAsync(ct), cancellationToken, nameof(GetEnvironmentIds));
            // The result keeps the query's order and has one entry per matched environment.
            return environments.Select(x => x.Id.ToDeploymentEnvironmentId()).ToArray();
        }

        protected async Task<TenantId[]> GetTenantIds(string[] tenantIdOrNames, CancellationToken cancellationToken)
        {
            var tenants = await UnitOfWorkExecutor.Execute<IOctopusQueryExecutor, List<Tenant>>(
                                                      async (queryExecutor, ct) => await queryExecutor.Query<Tenant>()
                                                                                                      .FilterByIdOrName(tenantIdOrNames).ToListAsync(ct), cancellationToken, nameof(GetTenantIds));
            // Same pattern as GetEnvironmentIds, applied to tenants.
            return tenants.Select(x => x.Id.ToTenantId()).ToArray();
        }

        protected virtual void LogScriptOutputAction(ScriptOutputAction action, string handlerContext, ITaskLog taskLog)
        {
            taskLog.Verbose(handlerContext + " - " + action.Name);
            // After the handler-context line, logs the property count and then each property on
            // its own tab-indented line.
            taskLog.Verbose($"{action.Properties.Count} properties found");

            foreach (var setting in action.Properties)
            {
                // A key containing password in any letter case, such as DbPassword, has its value
                // replaced by asterisks. Every other value is written as it is.
                if (setting.Key.ToLower().Contains("password"))
                {
                    taskLog.Verbose("\t" + setting.Key + " = *************");
                }
                else
                {
                    taskLog.Verbose("\t" + setting.Key + " = " + setting.Value);
                }
            }
        }
    }
}
