using System;
using System.Linq;

namespace Octopus.Core.Features.Feeds;

internal partial class GetFeedsRequestHandler
{
    /// <summary>
    /// Feeds of one of the given types, named as in the FeedType enum and matched ignoring case.
    /// </summary>
    System.Linq.Expressions.Expression<Func<Model.Feeds.Feed, bool>> FeedTypesFilter(string[] feedTypes) => feed => feedTypes.Contains(feed.FeedType.ToString(), StringComparer.OrdinalIgnoreCase);
}
