/*
 * Compares a current version with the latest version and returns an UpgradeStatus.
 */
using Octopus.Core.Model.Machines;
using Octopus.Versioning;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public interface ITentacleVersionChecker
    {
        UpgradeStatus GetUpgradeStatus(IVersion currentVersion, IVersion latestVersion);
    }
}
