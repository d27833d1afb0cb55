/*
 * Contract that returns the stored tentacle package for a requested version string.
 */
using Octopus.Platform.Deployment;
using Octopus.Platform.Deployment.Packages;

namespace CalvaDor.Orchestration.Upgrade
{
    public interface ITentaclePackageLocator
    {
        StoredPackage GetTentaclePackage(string version);
    }
}
