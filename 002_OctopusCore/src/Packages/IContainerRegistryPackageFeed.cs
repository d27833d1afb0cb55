namespace Octopus.Core.Packages
{
    /// <summary>
    /// A feed of container images (a Docker registry, Google's or Amazon's container registry).
    /// Its images are pulled by the workers that run them, never kept in the server's package
    /// cache. Each such feed is also an IPackageFeed.
    /// </summary>
    public interface IContainerRegistryPackageFeed
    {
    }
}
