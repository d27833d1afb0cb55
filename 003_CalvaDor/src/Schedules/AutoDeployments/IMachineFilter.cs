/*
 * Matches auto-deploy machines to auto-deploy items, and filters a project's triggers for an
 * environment and a machine.
 */
using System.Collections.Generic;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Projects.ProjectTrigger;

namespace CalvaDor.Schedules.AutoDeployments
{
    public interface IMachineFilter
    {
        bool IsAutoDeployMachineApplicableToAutoDeployItem(AutoDeployMachine autoDeployMachine, AutoDeployItem autoDeployItem);
        IEnumerable<ProjectTrigger> FilterMatchingProjectTriggers(string projectId, string environmentId, AutoDeployMachine autoDeployMachine);
    }
}
