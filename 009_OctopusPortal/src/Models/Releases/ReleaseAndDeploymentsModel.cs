/*
 * Pairs one release with the deployments made from it for the release list.
 */
using System.Collections.Generic;
using Octopus.Portal.Models.Deployments;

namespace Octopus.Portal.Models.Releases
{
    public class ReleaseAndDeploymentsModel
    {
        public ReleaseModel Release { get; set; }
        public IList<DeploymentModel> Deployments { get; set; }
    }
}
