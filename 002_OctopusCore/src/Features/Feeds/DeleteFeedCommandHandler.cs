/*
 * Deletes a feed document looked up by the command's id and returns an empty response once the
 * store has removed it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Feeds;

public class DeleteFeedCommandHandler : IHandleCommand<DeleteFeedCommand, DeleteFeedResponse>
{
    readonly IDocumentStore<Feed, string> feedDocumentStore;

    public DeleteFeedCommandHandler(IDocumentStore<Feed, string> feedDocumentStore)
    {
        this.feedDocumentStore = feedDocumentStore;
    }

    public async Task<DeleteFeedResponse> Handle(DeleteFeedCommand command, CancellationToken cancellationToken)
    {
        // The feed is loaded first because the store's Remove takes the document itself, not its
        // id.
        var feed = await feedDocumentStore.GetAsync(command.Id.Value, cancellationToken);

        await feedDocumentStore.Remove(feed, cancellationToken, true);
        return new DeleteFeedResponse();
    }
}
