/*
 * Gathers the data for a project's page: latest deployments per environment, recent releases and
 * deployments, environments, and whether releases exist.
 */
using System.Collections.Generic;
using Octopus.Portal.Models.Dashboard;
using Octopus.Portal.Models.Environments;
using Octopus.Portal.Models.Releases;

namespace Octopus.Portal.Models.Projects
{
    public class ProjectDetailsModel
    {
        public ProjectModel Project { get; set; }
        public IList<DeploymentReleaseModel> LatestDeploymentPerEnvironment { get; set; }
        public IList<ReleaseModel> RecentReleases { get; set; }
        public IList<DeploymentReleaseModel> RecentDeployments { get; set; }
        public List<EnvironmentModel> Environments { get; set; }
        public bool HasReleases { get; set; }
    }
}
