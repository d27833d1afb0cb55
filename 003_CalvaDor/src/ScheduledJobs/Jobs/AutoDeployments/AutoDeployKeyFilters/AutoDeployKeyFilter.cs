using Octopus.Core.Model.AutoDeploy;
using Octopus.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments.AutoDeployKeyFilters;

/// <summary>
/// Base for filters that judge a whole project, environment and tenant key rather than single
/// machines.
/// </summary>
public abstract class AutoDeployKeyFilter
{
    readonly ILog log;

    /// <param name="key">The set of project, environment, and optional tenant to deploy</param>
    /// <param name="machineIds"> The set of machines that need to be deployed to. This is basically a trace log to remove...</param>
    /// <returns>True if process should continue filtering out AutoDeployKeys from consideration.</returns>
    public abstract bool MeetsCriteria(AutoDeployKey key, IReadOnlyList<string> machineIds);

    protected AutoDeployKeyFilter(ILog log)
    {
        this.log = log;
    }

    protected void LogFailedMatch(AutoDeployKey key, IReadOnlyList<string> machineIds, string because)
    {
        // Joins ids with commas, for example "Machines-1,Machines-2"; an empty list yields an
        // empty string.
        var mds = string.Join(",", machineIds.ToList());

        log.Verbose(
            $"The auto-deployment for machines {mds} is not eligible for auto deployment with details: ({DeploymentDetails(key)}) because {because}.");
    }

    static string DeploymentDetails(AutoDeployKey key)
    {
        // Example output: "Projects-1, Environments-2, Tenants-3", or without the tenant part for
        // untenanted keys.
        var tenantIdString = key.TenantId is not null ? $", {key.TenantId}" : "";
        return $"{key.ProjectId}, {key.EnvironmentId}{tenantIdString}";
    }
}
