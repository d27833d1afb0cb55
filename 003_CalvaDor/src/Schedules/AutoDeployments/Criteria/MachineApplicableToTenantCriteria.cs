/*
 * Checks that a machine's tenant settings cover the item's tenant. MeetsCriteria loads the tenant
 * in its own short transaction and wraps it in a TenantTagTester; for an untenanted item the
 * tester wraps null. The machine's AppliesToTenant makes the decision, and a failure is logged
 * with the machine and tenant names.
 */
using System;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.RelationalStorage;
using Nevermore;
using Octopus.Core.Model.Tenants;
using Octopus.Diagnostics;

namespace CalvaDor.Schedules.AutoDeployments.Criteria
{
    public class MachineApplicableToTenantCriteria : AutoDeployCriteria
    {
        private readonly IOctopusRelationalStore store;

        public MachineApplicableToTenantCriteria(
            ILog log,
            IOctopusRelationalStore store): base(log)
        {
            this.store = store;
        }

        public override bool MeetsCriteria(AutoDeployMachine autoDeployMachine, AutoDeployItem autoDeployItem)
        {
            var tenantId = autoDeployItem.Key.TenantId;
            var machine = autoDeployMachine.DeploymentTarget;
            // A null id skips the load. A non-empty id with no stored tenant aborts the check with
            // a NullReferenceException instead of returning false.
            var tenant = tenantId == null ? null : LoadTenant(tenantId);
            if (!string.IsNullOrEmpty(tenantId) && tenant == null)
                throw new NullReferenceException($"A tenant with id {tenantId} could not be found");
            
            var result = machine.AppliesToTenant(new TenantTagTester(tenant));
            if (result)
                return true;
            
            // tenant?.Name leaves the tenant name blank in the message for an untenanted item.
            LogFailedMatch(autoDeployMachine, autoDeployItem, "the machine " + machine.Name + " is not applicable to the tenant " + tenant?.Name);
            return false;
        }
        
        private Tenant LoadTenant(string tenantId)
        {
            using (var transaction = store.BeginTransaction())
            {
                return transaction.Load<Tenant>(tenantId);
            }
        }
        
    }
}
