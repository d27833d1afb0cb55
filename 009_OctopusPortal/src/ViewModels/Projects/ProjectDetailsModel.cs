/*
 * Data for a project's details page: the project, its environments, and lists of recent releases,
 * recent deployments and the latest deployment per environment.
 */
using System.Collections.Generic;
using Octopus.Portal.Models;
using Octopus.Portal.ViewModels.Dashboard;

namespace Octopus.Portal.ViewModels.Projects
{
    public class ProjectDetailsModel
    {
        public ProjectResource Project { get; set; }
        public IList<DeploymentReleaseModel> LatestDeploymentPerEnvironment { get; set; }
        public IList<ReleaseResource> RecentReleases { get; set; }
        public IList<DeploymentReleaseModel> RecentDeployments { get; set; }
        public List<EnvironmentResource> Environments { get; set; }
        /// <summary>
        /// Flag kept separately from RecentReleases.
        /// </summary>
        public bool HasReleases { get; set; }
    }
}
