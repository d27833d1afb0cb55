/*
 * Holds three read-write switches: checking for upgrades, including usage statistics in those
 * checks, and reporting errors online.
 */
namespace CalvaDor.Configuration.UpgradeCheck
{
    public interface IUpgradeCheckConfiguration
    {
        bool AllowCheckingForUpgrades { get; set; }

        bool IncludeUsageStatisticsWhenCheckingForUpgrades { get; set; }

        bool ReportErrorsOnline { get; set; }
    }
}
