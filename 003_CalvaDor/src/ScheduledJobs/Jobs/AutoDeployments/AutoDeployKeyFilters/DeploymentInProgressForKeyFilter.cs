/*
 * Auto-deploy key filter that flags a key when a deploy task for the same project, environment and
 * tenant is still unfinished. Create runs one unscoped query and keeps the result. Every later
 * MeetsCriteria call checks that in-memory list rather than the database.
 */
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Diagnostics;
using Octopus.Time;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments.AutoDeployKeyFilters;

public class DeploymentInProgressForKeyFilter : AutoDeployKeyFilter
{
    readonly IReadOnlyList<ServerTask> inProgressDeployments;

    DeploymentInProgressForKeyFilter(ILog log,
        IReadOnlyList<ServerTask> inProgressDeployments) : base(log)
    {
        this.inProgressDeployments = inProgressDeployments;
    }

    /// <summary>
    /// Reads the deployment tasks that are unfinished now. Tasks queued for a later time are left
    /// out, so a scheduled deployment does not hold back auto-deploy.
    /// </summary>
    public static DeploymentInProgressForKeyFilter Create(IOctopusQueryExecutor queryExecutor, IClock clock, ILog log)
    {
        var now = clock.GetUtcTime();
        // ToList runs the query once here and the list is never refreshed, so tasks that start or
        // finish later are not seen by this instance.
        var inProgressDeployments = queryExecutor.WithoutScoping(nameof(DeploymentInProgressForKeyFilter))
            .Query<ServerTask>()
            .Where(t => t.Name == BuiltInTasks.Deploy.Name && ServerTaskStates.Incomplete.Contains(t.State) && t.QueueTime <= now)
            .ToList();
        return new DeploymentInProgressForKeyFilter(log, inProgressDeployments);
    }


    /// <summary>
    /// The result is inverted relative to the machine filters. It is false when no matching task
    /// exists, and true, after a verbose log, when one does. Tenant ids are compared with ==, so a
    /// key without a tenant matches only tasks whose TenantId is null.
    /// </summary>
    public override bool MeetsCriteria(AutoDeployKey key, IReadOnlyList<string> machineIds)
    {
        var environmentId = key.EnvironmentId;
        var tenantId = key.TenantId;
        var projectId = key.ProjectId;

        if (!inProgressDeployments.Any(d =>
                d.ProjectId == projectId &&
                d.EnvironmentId == environmentId &&
                d.TenantId == tenantId))
            return false;

        LogFailedMatch(key, machineIds, "a deployment is currently in progress.");
        return true;
    }
}
