/*
 * Two void Check overloads, for a DeploymentResource or a Lifecycle, sit beside a bool query,
 * CanUseTaskPriority.
 */
using Octopus.Core.Model.Lifecycles;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Deployments
{
    public interface IPriorityTaskLicenseChecker
    {
        public void Check(DeploymentResource deployment);
        public void Check(Lifecycle lifecycle);
        public bool CanUseTaskPriority();

    }
}
