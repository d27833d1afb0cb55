/*
 * A feed that also carries a region string.
 */
namespace Octopus.Core.Packages;

public interface IFeedWithRegion : IFeed
{
    string Region { get; }
}
