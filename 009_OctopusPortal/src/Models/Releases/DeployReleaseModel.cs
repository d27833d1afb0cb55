/*
 * Carries a request to deploy a release to an environment, with a flag to force a redeployment.
 */
using System.Web;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Portal.Models.Releases
{
    public class DeployReleaseModel
    {
        public int ReleaseId { get; set; }
        public int EnvironmentId { get; set; }
        public bool ForceRedeployment { get; set; }
    }
}
