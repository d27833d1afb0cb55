using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Packages;

namespace CalvaDor.MessageContracts.Features.Feeds;

/// <summary>
/// The base of a feed as the API returns it; each kind of feed is a subclass that names its own
/// feed type.
/// </summary>
public abstract class FeedResource : Resource
{
    public SpaceId SpaceId { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string Slug { get; set; } = default!;

    public abstract FeedType FeedType { get; }

    public int DownloadAttempts { get; set; }

    public int DownloadRetryBackoffSeconds { get; set; }

    public IList<PackageAcquisitionLocationResource> PackageAcquisitionLocationOptions { get; set; } = new List<PackageAcquisitionLocationResource>();

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
