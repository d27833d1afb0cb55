/*
 * Pairs one deployment with its release and project id, so the dashboard can group entries by
 * project.
 */
using Octopus.Portal.Models.Deployments;
using Octopus.Portal.Models.Releases;

namespace Octopus.Portal.Models.Dashboard
{
    public class DeploymentReleaseModel
    {
        public string ProjectId { get; set; }
        public DeploymentModel Deployment { get; set; }
        public ReleaseModel Release { get; set; }
    }
}
