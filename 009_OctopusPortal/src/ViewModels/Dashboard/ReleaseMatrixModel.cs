/*
 * Display data for the dashboard release matrix, where each line pairs a project with its latest
 * deployment models.
 */
using System.Collections.Generic;
using Octopus.Portal.Models;

namespace Octopus.Portal.ViewModels.Dashboard
{
    public class ReleaseMatrixModel
    {
        public IList<ReleaseMatrixSection> Sections { get; set; }
    }

    public class ReleaseMatrixLine
    {
        public ProjectResource Project { get; set; }
        public IList<DeploymentReleaseModel> LatestDeployments { get; set; }
    }
}
