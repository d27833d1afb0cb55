using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.StepPackages;

namespace Octopus.Core.Features.Machines.Endpoints
{
    /// <summary>
    /// Holds target types from installed step packages, locking on the list because packages can be
    /// added while readers iterate.
    /// </summary>
    public class StepPackageDeploymentTargetRegistry : IStepPackageDeploymentTargetRegistry
    {
        readonly List<StepPackageDeploymentTargetTypeProvider> deploymentTargets = new();

        public IEnumerable<StepPackageDeploymentTargetTypeProvider> DeploymentTargets
        {
            get
            {
                lock (deploymentTargets)
                {
                    // A copy taken under the lock lets callers iterate while Add runs on another
                    // thread.
                    return deploymentTargets.ToList(); // critical we return a copy of the list otherwise it causes all kinds of race conditions when it is first iterated in and then a push step package still runs
                }
            }
        }

        public void Add(DeploymentTargetStepPackage stepPackage)
        {
            // The provider is built outside the lock to keep the critical section short.
            var deploymentTarget = new StepPackageDeploymentTargetTypeProvider(stepPackage);

            lock (deploymentTargets)
            {
                // Identity is type ID plus version, so adding the same package twice is a no-op
                // while a new version of a type is kept alongside the old.
                var matchingTarget = deploymentTargets.Any(dt => dt.DeploymentTargetType.Id == deploymentTarget.DeploymentTargetType.Id && dt.Version == deploymentTarget.Version);
                if (matchingTarget)
                {
                    return;
                }

                deploymentTargets.Add(deploymentTarget);
            }
        }
    }
}
