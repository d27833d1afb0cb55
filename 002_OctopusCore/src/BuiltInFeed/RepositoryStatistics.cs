/*
 * Carries a single count, TotalPackages, for built-in feed statistics.
 */
namespace Octopus.Core.BuiltInFeed
{
    public class RepositoryStatistics
    {
        public int TotalPackages { get; set; }
    }
}
