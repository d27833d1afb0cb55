/*
 * Holds the feed details an execution needs: id, name, username, password and the URI used to
 * acquire packages. The properties are get-only and set in the constructor, so an instance never
 * changes after it is built. Equality and deep cloning are generated.
 */
using System;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.ExecutionsV2.Feeds;

[GenerateIEquatable, GenerateIDeepCloneable]
public partial class ExecutionsFeed : IDeepCloneable<ExecutionsFeed>, IEquatable<ExecutionsFeed>
{
    public ExecutionsFeed(FeedId id, string name, string username, SensitiveString password, string feedUriForAcquisition)
    {
        Id = id;
        Name = name;
        Username = username;
        Password = password;
        FeedUriForAcquisition = feedUriForAcquisition;
    }

    public FeedId Id { get; }
    public string Name { get; }
    public string Username { get; }
    /// <summary>
    /// Stored as SensitiveString rather than plain text.
    /// </summary>
    public SensitiveString Password { get; }
    public string FeedUriForAcquisition { get; }
}
