namespace Octopus.Core.Packages.Docker
{
    /// <summary>
    /// The registry client for Docker Hub alone, which differs from other v2 registries in how it
    /// lists repositories; the resolver hands it to Docker Hub feeds.
    /// </summary>
    public interface IDockerHubRegistryOAuthClient : IDockerRegistryOAuthClient
    {
    }
}
