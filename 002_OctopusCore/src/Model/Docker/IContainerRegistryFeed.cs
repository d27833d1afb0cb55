using Octopus.Core.Packages;

namespace Octopus.Core.Model.Docker
{
    /// <summary>
    /// A feed that serves container images from a registry at <see cref="FeedUri"/>.
    /// </summary>
    public interface IContainerRegistryFeed : IFeed
    {
        string? FeedUri { get; }
    }
}
