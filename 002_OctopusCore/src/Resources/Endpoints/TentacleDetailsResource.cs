/*
 * Version string and upgrade flags reported for a Tentacle: locked, suggested, required and
 * available.
 */
namespace Octopus.Core.Resources.Endpoints
{
    public class TentacleDetailsResource
    {
        public bool UpgradeLocked { get; set; }
        public string? Version { get; set; }
        public bool UpgradeSuggested { get; set; }
        public bool UpgradeRequired { get; set; }
        public bool UpgradeAvailable { get; set; }
    }
}
