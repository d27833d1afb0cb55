/*
 * Machine filter that passes a machine only when the key's environment belongs to at least one
 * lifecycle the project uses: either the project's own lifecycle or the lifecycle of any of its
 * channels. Projects are indexed by id once in the constructor; lifecycles, environments and
 * channels are scanned on each call.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments.MachineFilters;

public class MachineEnvironmentApplicableToLifecyclesInProjectMachineFilter : AutoDeployMachineFilter
{
    readonly IReadOnlyList<Lifecycle> lifecycles;
    readonly IReadOnlyList<StaticDeploymentEnvironment> environments;
    readonly Dictionary<ProjectId, Project> projects;
    readonly IReadOnlyList<Channel> channels;

    public MachineEnvironmentApplicableToLifecyclesInProjectMachineFilter(
        IReadOnlyList<Project> projects, 
        IReadOnlyList<Lifecycle> lifecycles, 
        IReadOnlyList<StaticDeploymentEnvironment> environments,
        IReadOnlyList<Channel> channels)
    {
        this.lifecycles = lifecycles;
        this.environments = environments;
        // ToDictionary throws if two projects share an id.
        this.projects = projects.ToDictionary(p => p.Id.ToProjectId());
        this.channels = channels;
    }

    public override bool MeetsCriteria(AutoDeployMachine autoDeployMachine,
        AutoDeployKey autoDeployKey,
        IReadOnlyList<ProjectTrigger> triggers,
        ITaskLog taskLog)
    {
        // The indexer throws KeyNotFoundException if the key's project was not passed to the
        // constructor.
        var project = projects[autoDeployKey.ProjectId];
        var channelsInProject = channels.Where(c => c.ProjectId == project.Id.ToProjectId());
        // channelsInProject is a deferred query, so it is re-enumerated for every lifecycle
        // tested.
        var lifecyclesForProject = lifecycles.Where(lc =>
            channelsInProject.Any(channel => lc.IsMatch(channel.LifecycleId)) || lc.Id == project.LifecycleId);
        // Single throws when zero or several environments match the key's environment id.
        var environment = environments.Single(e => e.Id.ToDeploymentEnvironmentId() == autoDeployKey.EnvironmentId);

        if (lifecyclesForProject.Any(lc => lc.IncludesEnvironment(environment)))
            return true;

        LogFailedMatch(autoDeployMachine, autoDeployKey, "the machine environment is not in any of the project's lifecycles", taskLog);
        return false;
    }
}
