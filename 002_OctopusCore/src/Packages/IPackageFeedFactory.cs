/*
 * Creates a package feed client from a stored feed configuration.
 */
namespace Octopus.Core.Packages;

public interface IPackageFeedFactory
{
    IPackageFeed CreatePackageFeed(IFeed feed);
}
