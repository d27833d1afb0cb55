/*
 * Gathers everything shown for one release: its project and release models, its deployments, the
 * environments, the package steps and the variables. The type has no logic, and its lists are set
 * by whoever builds it.
 */
using System.Collections.Generic;
using Octopus.Core.Model;
using Octopus.Portal.Models.Deployments;
using Octopus.Portal.Models.Environments;
using Octopus.Portal.Models.Variables;
using Octopus.Portal.Models.Projects;
using Raven.Client;
using Octopus.Portal.Models.Steps;

namespace Octopus.Portal.Models.Releases
{
    public class ReleaseDetailsModel
    {
        public string Id { get; set; }
        public ProjectModel Project { get; set; }
        public ReleaseModel Release { get; set; }
        public IList<DeploymentModel> Deployments { get; set; }
        public IList<EnvironmentModel> Environments { get; set; }
        public IList<PackageStepModel> Packages { get; set; }
        public IList<VariableModel> Variables { get; set; }
    }
}
