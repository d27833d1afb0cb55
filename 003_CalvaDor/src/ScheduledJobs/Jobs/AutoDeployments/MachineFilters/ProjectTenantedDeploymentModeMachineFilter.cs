/*
 * Machine filter that passes a machine only when the project's tenanted deployment mode allows the
 * kind of deployment the key describes. That means a tenanted deployment when the key has a tenant
 * id, and an untenanted one when it has none.
 */
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments.MachineFilters;

public class ProjectTenantedDeploymentModeMachineFilter : AutoDeployMachineFilter
{
    readonly Dictionary<ProjectId, Project> projects;

    public ProjectTenantedDeploymentModeMachineFilter(IReadOnlyList<Project> projects)
    {
        this.projects = projects.ToDictionary(p => p.Id.ToProjectId());
    }

    public override bool MeetsCriteria(AutoDeployMachine autoDeployMachine,
        AutoDeployKey key,
        IReadOnlyList<ProjectTrigger> projectTriggers,
        ITaskLog taskLog)
    {
        var tenantId = key.TenantId;
        var projectId = key.ProjectId;
        // Throws KeyNotFoundException if the key's project was not passed to the constructor.
        var project = projects[projectId];

        var isTenanted = tenantId is not null;

        if (isTenanted && project.CanPerformTenantedDeployments())
            return true;

        if (!isTenanted && project.CanPerformUntenantedDeployments())
            return true;

        // Reached when the mode forbids that kind, such as a key with a tenant id for a project
        // that cannot perform tenanted deployments.
        LogFailedMatch(autoDeployMachine, key, $"deployments can not be performed to the tenant because the project tenanted deployment mode is {project.TenantedDeploymentMode}", taskLog);
        return false;
    }
}
