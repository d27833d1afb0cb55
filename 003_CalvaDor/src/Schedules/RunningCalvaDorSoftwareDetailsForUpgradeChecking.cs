/*
 * Exposes the running application's version details for upgrade checking. Each property forwards
 * to the matching static OctopusApplication value and is read again on every access.
 */
using Octopus.Core.Properties;
using Octopus.Versioning;

namespace CalvaDor.Schedules
{
    public class RunningCalvaDorSoftwareDetailsForUpgradeChecking
        : IRunningCalvaDorSoftwareDetailsForUpgradeChecking
    {
        public IVersion Version => OctopusApplication.Version;
        public string NuGetVersion => OctopusApplication.NuGetVersion;
        public string NuGetVersionWithLongTermSupportSuffix => OctopusApplication.NuGetVersionWithLongTermSupportSuffix;
        public bool HasLongTermSupport => OctopusApplication.HasLongTermSupport;
    }
}
