/*
 * Carries a request to deploy a release to an environment, optionally forcing redeployment.
 */
using Octopus.Portal.Models;

namespace Octopus.Portal.ViewModels.Releases
{
    public class DeployReleaseModel
    {
        public int ReleaseId { get; set; }
        public int EnvironmentId { get; set; }
        public bool ForceRedeployment { get; set; }
    }
}
