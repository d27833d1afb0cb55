/*
 * Returns every deployment target that matches the given criteria, as a list.
 */
using System.Collections.Generic;

namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    public interface IDeploymentTargetFinder
    {
        List<DeploymentTarget> FindAll(DeploymentTargetCriteria criteria);
    }
}
