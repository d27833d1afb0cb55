/*
 * Machine filter for tenanted keys: it passes a machine when the key's tenant is connected to the
 * key's project and environment and is not disabled.
 */
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Tenants;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments.MachineFilters;

public class TenantApplicableToProjectAndEnvironmentMachineFilter : AutoDeployMachineFilter
{
    private readonly Dictionary<TenantId, Tenant> tenants;

    public TenantApplicableToProjectAndEnvironmentMachineFilter(IReadOnlyList<Tenant> tenants)
    {
        this.tenants = tenants.ToDictionary(t => t.Id.ToTenantId());
    }

    public override bool MeetsCriteria(AutoDeployMachine autoDeployMachine,
        AutoDeployKey key,
        IReadOnlyList<ProjectTrigger> triggers,
        ITaskLog taskLog)
    {
        var tenantId = key.TenantId;
        var projectId = key.ProjectId;
        var deploymentEnvironmentId = key.EnvironmentId;
        
        // Keys without a tenant pass at once, so this filter only constrains tenanted deployments.
        if (tenantId is null) return true;

        // Throws KeyNotFoundException when the tenant id is not among the tenants given to the
        // constructor.
        var tenant = tenants[tenantId];

        if (tenant.IsConnected(projectId, deploymentEnvironmentId) && !tenant.IsDisabled)
            return true;

        LogFailedMatch(autoDeployMachine, key, "the tenant is not connected to the project and environment, or is disabled", taskLog);
        return false;
    }
}
