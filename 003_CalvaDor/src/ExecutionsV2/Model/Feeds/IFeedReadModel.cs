/*
 * Asynchronously looks up a feed by a value holding its id or name; the result type is not
 * nullable.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Feeds;
using CalvaDor.MessageContracts.Features.Feeds;

namespace CalvaDor.ExecutionsV2.Model.Feeds;

public interface IFeedReadModel
{
    Task<ExecutionsFeed> GetFeed(FeedIdOrName feedIdOrName, CancellationToken cancellationToken);
}
