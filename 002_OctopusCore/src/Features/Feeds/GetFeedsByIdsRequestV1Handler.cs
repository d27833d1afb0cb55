/*
 * Fetches several feeds by id in one query. It fails if any requested id has no stored feed, and
 * otherwise returns all the found feeds as feed resources.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Feeds.Mapping;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds;

public class GetFeedsByIdsRequestV1Handler : IHandleRequest<GetFeedsByIdsRequestV1, GetFeedsByIdsResponseV1>
{
    readonly IReadOnlyDocumentStore<Model.Feeds.Feed, string> feedDocumentStore;

    public GetFeedsByIdsRequestV1Handler(IReadOnlyDocumentStore<Model.Feeds.Feed, string> feedDocumentStore)
    {
        this.feedDocumentStore = feedDocumentStore;
    }

    public async Task<GetFeedsByIdsResponseV1> Handle(GetFeedsByIdsRequestV1 request, CancellationToken cancellationToken)
    {
        var idValues = request.FeedIds.Select(i => i.Value).ToList();

        var feeds = await feedDocumentStore.Query()
            .Where(p => idValues.Contains(p.Id))
            .ToListAsync(cancellationToken);

        // A shortfall in the count means some id matched nothing. For example, if A, B and C are
        // requested but only A and C are stored, 2 is less than 3 and the message names B.
        if (feeds.Count < request.FeedIds.Length)
        {
            throw new DomainException("Unable to locate feeds(s) with Ids '" + string.Join(",", request.FeedIds.Where(x => feeds.All(t => t.Id != x.Value))) + "'");
        }

        return new GetFeedsByIdsResponseV1(feeds.Select(f => f.ToFeedResource()).ToArray());
    }
}
