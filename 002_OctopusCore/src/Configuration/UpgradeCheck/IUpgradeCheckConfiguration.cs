/*
 * Read-write flags for checking for upgrades and for including usage statistics in those checks.
 */
namespace Octopus.Core.Configuration.UpgradeCheck
{
    public interface IUpgradeCheckConfiguration
    {
        bool AllowCheckingForUpgrades { get; set; }
        bool IncludeUsageStatisticsWhenCheckingForUpgrades { get; set; }
    }
}
