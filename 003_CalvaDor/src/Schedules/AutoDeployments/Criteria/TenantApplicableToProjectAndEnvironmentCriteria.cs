/*
 * Auto-deploy criterion for tenanted items: it passes when the tenant is connected to the item's
 * project in the item's environment, and returns true at once for untenanted items. The tenant is
 * loaded in its own short transaction, and a failed match is logged.
 */
using System;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.RelationalStorage;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Resources.Diagnostics;
using CalvaDor.Web.Infrastructure;
using Nevermore;

namespace CalvaDor.Schedules.AutoDeployments.Criteria
{
    public class TenantApplicableToProjectAndEnvironmentCriteria : AutoDeployCriteria
    {
        readonly IOctopusRelationalStore store;

        public TenantApplicableToProjectAndEnvironmentCriteria(ILog log, IOctopusRelationalStore store) : base(log)
        {
            this.store = store;
        }

        

        public override bool MeetsCriteria(AutoDeployMachine autoDeployMachine, AutoDeployItem autoDeployItem)
        {
            var tenantId = autoDeployItem.Key.TenantId;
            var projectId = autoDeployItem.Key.ProjectId;
            var environmentId = autoDeployItem.Key.EnvironmentId;
            
            //If no tenant is specified, then skip this criteria check
            if (string.IsNullOrEmpty(tenantId))
            {
                return true;
            }

            var tenant = LoadTenant(tenantId);

            // ProjectEnvironments maps a project id to that tenant's environments; Proj-1 mapped
            // to Env-1 and Env-2 rejects an item for Proj-1 in Env-3, as does a tenant with no
            // Proj-1 entry.
            if (tenant.ProjectEnvironments.TryGetValue(projectId, out var environments))
            {
                if(environments.Contains(environmentId))
                {
                    return true;
                }
            }

            LogFailedMatch(autoDeployMachine, autoDeployItem,
                "the tenant is not connected to the project and environment"
            );

            return false;
        }

        Tenant LoadTenant(string tenantId)
        {
            using (var transaction = store.BeginTransaction())
            {
                return transaction.LoadRequired<Tenant>(tenantId);
            }
        }
    }
}
