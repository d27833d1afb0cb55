/*
 * Contract that narrows a project's auto-deploy triggers to those matching one environment and the
 * given machines. One overload takes a list of machines and the other a single machine. Both
 * return the kept triggers as a read-only list.
 */
using System.Collections.Generic;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments;

public interface IAutoDeployTriggerFilter
{
    IReadOnlyList<ProjectTrigger> Filter(IReadOnlyList<ProjectTrigger> projectAutoDeployTriggers,
        DeploymentEnvironmentId environmentId, IReadOnlyList<AutoDeployMachine> autoDeployMachines);

    IReadOnlyList<ProjectTrigger> Filter(IReadOnlyList<ProjectTrigger> projectAutoDeployTriggers,
        DeploymentEnvironmentId environmentId, AutoDeployMachine autoDeployMachines);
}
