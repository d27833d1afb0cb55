using System.Collections.Generic;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;

namespace CalvaDor.Schedules.AutoDeployments
{
    /// <summary>
    /// Looks for auto deploy/redeploy operations that should take place given a set of machines and projects
    /// </summary>
    public interface IAutoDeployTriggerDeploymentCreator
    {
        /// <summary>
        /// Decides, per project and machine, which automatic deployments or redeployments to start
        /// within one space.
        /// </summary>
        void ProcessEventsInSpace(IReadOnlyList<Project> projects, IReadOnlyList<AutoDeployMachine> machines);
    }
}
