/*
 * Pairs a project with a list of environments for the release history. Both setters are private,
 * so CreateFrom is the only way to fill them. It keeps a reference to the given list instead of
 * copying it.
 */
using System.Collections.Generic;
using Octopus.Core.Model;

namespace Octopus.Portal.Models.Releases
{
    public class ReleaseHistoryModel
    {
        public Project Project { get; private set; }
        public IList<DeploymentEnvironment> Environments { get; private set; }

        public static ReleaseHistoryModel CreateFrom(Project project, IList<DeploymentEnvironment> environments)
        {
            return new ReleaseHistoryModel{ Project = project, Environments = environments };
        }
    }
}
