/*
 * Persisted state of a Tentacle upgrade: the squid and package are set when the upgrade starts and
 * read by each later step.
 */
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Packages;

namespace CalvaDor.Orchestration.Upgrade
{
    public class TentacleUpgradeData
    {
        public string TentacleSquid { get; set; }

        public StoredPackage Package { get; set; }

        public LoggerReference Logger { get; set; }

        public bool WasCancelled { get; set; }
    }
}
