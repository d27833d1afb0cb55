using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

/// <summary>
/// Figures of the built-in package feed: how many packages it holds, with a link to its status route.
/// </summary>
public class BuiltInFeedStatsResource : Resource
{
    public int TotalPackages { get; set; }
}
