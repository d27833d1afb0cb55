/*
 * One dashboard row: a project and its recent deployments, each paired with its release.
 */
using System.Collections.Generic;
using Octopus.Portal.Models.Projects;

namespace Octopus.Portal.Models.Dashboard
{
    public class ReleaseMatrixLine
    {
        public ProjectModel Project { get; set; }
        public IList<DeploymentReleaseModel> LatestDeployments { get; set; }
    }
}
