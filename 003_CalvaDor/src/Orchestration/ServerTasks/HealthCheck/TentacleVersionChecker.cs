/*
 * Classifies how far an installed Tentacle version lags behind the latest one, comparing whole
 * versions first and then major, minor and patch in turn.
 */
using Octopus.Core.Model.Machines;
using Octopus.Versioning;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public class TentacleVersionChecker : ITentacleVersionChecker
    {
        private static readonly IVersion MinimumCompatibleVersion = VersionFactory.CreateSemanticVersion("3.0.0");
        private static readonly IVersion DeveloperTentacleVersion = VersionFactory.CreateSemanticVersion("0.0.0-local");

        /// <summary>
        /// The first matching check wins. A version at or above latest gives NoUpgrades, even below
        /// 3.0.0. For example, 3.1.0 against 3.2.5 gives UpgradeAvailable, and 3.2.1 against 3.2.5
        /// gives UpgradeSuggested. A version that differs from latest only by a pre-release label
        /// falls through to NoUpgrades.
        /// </summary>
        public UpgradeStatus GetUpgradeStatus(IVersion currentVersion, IVersion latestVersion)
        {
            if (currentVersion.CompareTo(latestVersion) >= 0
                // Special case allowing a local build Tentacle to be potentially included in health checks.
                || currentVersion.Equals(DeveloperTentacleVersion))
            {
                return UpgradeStatus.NoUpgrades;
            }

            if (currentVersion.Major.CompareTo(latestVersion.Major) < 0 || currentVersion.CompareTo(MinimumCompatibleVersion) < 0)
                return UpgradeStatus.UpgradeRequired;
            if (currentVersion.Minor.CompareTo(latestVersion.Minor) < 0)
                return UpgradeStatus.UpgradeAvailable;
            if (currentVersion.Patch.CompareTo(latestVersion.Patch) < 0)
                return UpgradeStatus.UpgradeSuggested;

            return UpgradeStatus.NoUpgrades;
        }
    }
}
