/*
 * Declares one operation that creates a deployment from a single AutoDeployItem and returns
 * nothing to the caller.
 */
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Releases;

namespace CalvaDor.Schedules.AutoDeployments
{
    public interface IDeploymentCreator
    {
        void CreateDeployment(AutoDeployItem autoDeployItem);
    }
}
