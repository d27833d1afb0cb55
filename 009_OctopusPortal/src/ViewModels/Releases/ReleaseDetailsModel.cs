/*
 * Groups what a release details model needs: the project and release resources, plus lists of
 * deployments, environments, package steps and variables. Every member is a plain settable
 * property that the caller fills.
 */
using System.Collections.Generic;
using Octopus.Core.Model;
using Octopus.Portal.Models;

namespace Octopus.Portal.ViewModels.Releases
{
    public class ReleaseDetailsModel
    {
        public string Id { get; set; }

        public ProjectResource Project { get; set; }

        public ReleaseResource Release { get; set; }

        public IList<DeploymentResource> Deployments { get; set; }

        public IList<EnvironmentResource> Environments { get; set; }

        public IList<IPackageStepModel> Packages { get; set; }

        public IList<VariableResource> Variables { get; set; }
    }
}
