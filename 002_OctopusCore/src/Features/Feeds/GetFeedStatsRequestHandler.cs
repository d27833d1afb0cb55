/*
 * Reports statistics for the built-in package repository. The only figure copied into the resource
 * is the total package count. The request's space id is used solely to build the resource's self
 * link to that space's built-in status route.
 */
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Features.Feeds.MessageContracts;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Feeds;

public class GetFeedStatsRequestHandler : IHandleRequest<GetFeedStatsRequest, GetFeedStatsResponse>
{
    readonly IBuiltInPackageRepository repository;

    public GetFeedStatsRequestHandler(IBuiltInPackageRepository repository)
    {
        this.repository = repository;
    }

    public async Task<GetFeedStatsResponse> Handle(GetFeedStatsRequest request, CancellationToken cancellationToken)
    {
        return new GetFeedStatsResponse(ToBuiltinFeedStats(await repository.GetStatistics(cancellationToken), request.SpaceId));
    }

    /// <summary>
    /// The result is a new resource holding the repository total and a self link only.
    /// </summary>
    static BuiltInFeedStatsResource ToBuiltinFeedStats(RepositoryStatistics source, SpaceId spaceId)
    {
        return new BuiltInFeedStatsResource
        {
            TotalPackages = source.TotalPackages,
            Links = LinkCollection.Self(Route.Api.ForSpace(spaceId).Feeds.BuiltInStatus)
        };
    }
}
