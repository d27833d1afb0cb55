/*
 * Declares an asynchronous lookup that resolves a feed from its id or name, returning an IFeed and
 * observing a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.MessageContracts.Features.Feeds;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;

public interface IFeedProvider
{
    Task<IFeed> LoadFeed(FeedIdOrName feedIdOrName, CancellationToken cancellationToken);
}
