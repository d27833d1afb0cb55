/*
 * Pairs a project with its deployment environments for release history. The private setters mean
 * instances come from CreateFrom, which stores both arguments as given, without null checks.
 */
using System.Collections.Generic;
using Octopus.Core.Model;

namespace Octopus.Portal.ViewModels.Releases
{
    public class ReleaseHistoryModel
    {
        public Project Project { get; private set; }
        public IList<DeploymentEnvironment> Environments { get; private set; }

        public static ReleaseHistoryModel CreateFrom(Project project, IList<DeploymentEnvironment> environments)
        {
            return new ReleaseHistoryModel {Project = project, Environments = environments};
        }
    }
}
