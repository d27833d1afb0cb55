/*
 * Declares a yes-or-no check of one auto-deploy machine against one auto-deploy item.
 */
using Octopus.Core.Model.AutoDeploy;

namespace CalvaDor.Schedules.AutoDeployments.Criteria
{
    public interface IAutoDeployCriteria
    {
        bool MeetsCriteria(AutoDeployMachine autoDeployMachine, AutoDeployItem autoDeployItem);
    }
}
