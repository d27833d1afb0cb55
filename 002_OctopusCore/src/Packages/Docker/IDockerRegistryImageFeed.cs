/*
 * A Docker registry feed that combines three capabilities: contributed variables, container
 * registry and batched operations. It also exposes the feed URI and an endpoint version check.
 */
using System;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Versioning;

namespace Octopus.Core.Packages.Docker
{
    public interface IDockerRegistryImageFeed : IPackageFeedWithContributedVariables, IContainerRegistryPackageFeed, IPackageFeedWithBatchedOperations
    {
        Uri FeedUri { get; }
        bool VerifyEndpointVersion();
    }
}
