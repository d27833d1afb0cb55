/*
 * Picks the IDockerRegistryImageFeed that serves a given DockerFeed model.
 */
using Octopus.Core.Model.Docker;

namespace Octopus.Core.Packages.Docker;

public interface IDockerRegistryResolver
{
    IDockerRegistryImageFeed Get(DockerFeed feed);
}
