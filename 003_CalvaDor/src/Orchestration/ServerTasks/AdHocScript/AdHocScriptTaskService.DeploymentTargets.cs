using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Machines.DeploymentTargets;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.Orchestration.ServerTasks.AdHocScript
{
    partial class AdHocScriptTaskService
    {
        /// <summary>
        /// The targets chosen by the script's environments, machines and roles. When tenants are
        /// given, only the targets that serve one of them are kept.
        /// </summary>
        public async Task<List<DeploymentTarget>> LoadDeploymentTargets(ITaskLog taskLog, CancellationToken ct)
        {
            // Each filter is skipped when its collection is empty, so empty collections select
            // every target.
            var criteria = new DeploymentTargetCriteria()
                .LimitByEnvironmentsUnlessEmpty(arguments.EnvironmentIds)
                .LimitByIncludedDeploymentTargetsUnlessEmpty(arguments.MachineIds)
                .LimitByRolesUnlessEmpty(arguments.TargetRoles);

            if (arguments.TenantIds.Any())
            {
                var tenants = await tenantDocumentStore.Query()
                    .FilterByIds(arguments.TenantIds.ToArray())
                    .ToListAsync(ct);
                criteria.LimitByTenants(tenants.Select(t => t.Map()));
            }

            return await machineFinder.FindAll(criteria, ct);
        }
    }
}
