/*
 * Holds a usage count plus optional, possibly null, counts keyed by file format.
 */
namespace Octopus.Core.Model.FeatureUsage;

public class StructuredConfigurationFeatureUsageStats
{
    public int StructuredConfigurationUsage { get; set; }
    public Dictionary<string, int>? FileFormatUsages { get; set; }
}
