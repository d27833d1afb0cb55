/*
 * A Docker feed for executions: it adds a registry path and a separate feed URI to the base feed's
 * id, name, credentials and acquisition URI. All values are set once in the constructor, and
 * equality and cloning are generated.
 */
using System;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.ExecutionsV2.Feeds;

[GenerateIEquatable, GenerateIDeepCloneable]
public partial class ExecutionsDockerFeed : ExecutionsFeed, IDeepCloneable<ExecutionsDockerFeed>, IEquatable<ExecutionsDockerFeed>
{
    public ExecutionsDockerFeed(FeedId id, string name, string username, SensitiveString password, string feedUriForAcquisition, string registryPath, string feedUri) : base(id, name, username, password, feedUriForAcquisition)
    {
        RegistryPath = registryPath;
        FeedUri = feedUri;
    }

    public string RegistryPath { get; }
    /// <summary>
    /// Kept apart from the base FeedUriForAcquisition, so the two addresses can differ.
    /// </summary>
    public string FeedUri { get; }
}
