/*
 * Filter that checks whether a machine's deployment target applies to the tenant named in the
 * auto-deploy key. Tenants are indexed once by ID at construction. Each check looks up the key's
 * tenant and asks the target, using the tag tester factory, whether it applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Tenants;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables;
using Octopus.CoreUtilities.Extensions;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments.MachineFilters
{
    public class MachineApplicableToTenantMachineFilter : AutoDeployMachineFilter
    {
        readonly TagTesterFactory tagTesterFactory;
        readonly Dictionary<TenantId, Tenant> tenants;

        public MachineApplicableToTenantMachineFilter(TagTesterFactory tagTesterFactory,
            IReadOnlyList<Tenant> tenants)
        {
            this.tagTesterFactory = tagTesterFactory;
            // ToDictionary throws on duplicate keys, so the tenant list passed in must not hold
            // two tenants with the same ID.
            this.tenants = tenants.ToDictionary(t => t.Id.ToTenantId());
        }

        public override bool MeetsCriteria(AutoDeployMachine autoDeployMachine, AutoDeployKey key,
            IReadOnlyList<ProjectTrigger> triggers, ITaskLog taskLog)
        {
            var tenantId = key.TenantId;
            var deploymentTarget = autoDeployMachine.DeploymentTarget;

            Tenant? tenant = null;
            // An untenanted key (null TenantId) skips the lookup and leaves tenant null; a tenant
            // ID that is not in the dictionary throws instead of returning false.
            if (tenantId != null && !tenants.TryGetValue(tenantId, out tenant))
                throw new NullReferenceException($"A tenant with id {tenantId} could not be found");

            // WhereNotNull turns a null tenant into an empty array, so untenanted keys are tested
            // against no tenants at all.
            if (deploymentTarget.AppliesToTenant(new[] { tenant }.WhereNotNull().ToArray(), tagTesterFactory))
                return true;

            LogFailedMatch(autoDeployMachine, key, $"the machine {deploymentTarget.Name} is not applicable to the tenant {tenant?.Name}", taskLog);
            return false;
        }
    }
}
