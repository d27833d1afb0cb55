namespace Octopus.Core.BuiltInReleaseFeed
{
    /// <summary>
    /// The built-in feed whose "packages" are the space's project releases; the container hands it
    /// out under this service, and its implementation is also the package feed.
    /// </summary>
    public interface IBuiltInReleaseRepository
    {
    }
}
