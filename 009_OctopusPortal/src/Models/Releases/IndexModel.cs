/*
 * Holds what the project's release list page shows: the project, one page of releases each with
 * its deployments, and the environments.
 */
using System.Collections.Generic;
using Octopus.Portal.Models.Environments;
using Octopus.Portal.Models.Projects;
using Octopus.Portal.Models.Shared;

namespace Octopus.Portal.Models.Releases
{
    public class IndexModel
    {
        public ProjectModel Project { get; set; }
        public PagedResult<ReleaseAndDeploymentsModel> Releases { get; set; }
        public IList<EnvironmentModel> Environments { get; set; }
    }
}
