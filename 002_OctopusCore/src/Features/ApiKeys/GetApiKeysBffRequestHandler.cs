/*
 * Serves one page of API keys for the admin listing, each paired with the resource of the user who
 * owns it. Request filters are chained onto the key query, and results are sorted newest first and
 * paged along with a total count. Owners are then fetched in one batch and joined in memory. Keys
 * whose owner cannot be found are left out of the page.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ApiKeys.MessageContracts;
using Octopus.Core.Features.ApiKeys.Mapping;
using Octopus.Core.Features.Users.Mapping;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;

namespace Octopus.Core.Features.ApiKeys
{
    /// <summary>
    /// Gets API keys for Admin UI (BFF following Web API documentation pattern).
    /// </summary>
    class GetApiKeysBffRequestHandler : IHandleRequest<GetApiKeysBffRequest, GetApiKeysBffResponse>
    {
        readonly IReadOnlyDocumentStore<ApiKey, string> apiKeyDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Users.User, CalvaDor.MessageContracts.Features.Users.UserId> userDocumentStore;
        readonly ICreateUserResourceFromUser userResourceCreator;
        readonly IClock clock;

        public GetApiKeysBffRequestHandler(
            IReadOnlyDocumentStore<ApiKey, string> apiKeyDocumentStore,
            IReadOnlyDocumentStore<Model.Users.User, CalvaDor.MessageContracts.Features.Users.UserId> userDocumentStore,
            ICreateUserResourceFromUser userResourceCreator,
            IClock clock)
        {
            this.apiKeyDocumentStore = apiKeyDocumentStore;
            this.userDocumentStore = userDocumentStore;
            this.userResourceCreator = userResourceCreator;
            this.clock = clock;
        }

        public async Task<GetApiKeysBffResponse> Handle(GetApiKeysBffRequest bffRequest, CancellationToken cancellationToken)
        {
            // The same skip and take feed both the query and the paginated collection, so the
            // response reports the window that was actually fetched.
            var (skip, take) = bffRequest.GetPaginationValues();

            // Each filter is a no-op when its request value is unset, so an empty request lists
            // every key.
            var (apiKeys, totalResults) = await apiKeyDocumentStore.Query()
                .FilterByPartialPurpose(bffRequest.PartialPurpose)
                .FilterByNeverExpire(bffRequest.NeverExpire)
                .FilterByHasExpired(bffRequest.HasExpired, clock)
                .FilterByWillExpireInDays(bffRequest.WillExpireInDays, clock)
                .FilterByUserId(bffRequest.UserId)
                .OrderByDescending(key => key.Created)
                .ToListWithCountAsync(skip, take, cancellationToken);

            // Deferred: this mapping runs only when the final projection enumerates it.
            var apiKeyResources = apiKeys.Select(a => a.ToApiKeyResource());

            // Fetches all owners on the page in one batched read instead of one read per key.
            var users = await userDocumentStore.TryGetManyAsync(apiKeys.Select(x => x.UserId).ToArray(), cancellationToken);
            var usersLookup = users.ToDictionary(x => x.Id, x => x);

            return new(apiKeyResources
                   .Where(x => usersLookup.TryGetValue(x.UserId.ToUserId(), out _))
                   .Select(x =>
                    {
                        var user = usersLookup[x.UserId.ToUserId()];
                        var userResource = userResourceCreator.Create(user);

                        return new ApiKeyWithUserBffResource(
                            x.Id.ToUserId(),
                            x.Purpose,
                            userResource,
                            x.ApiKey,
                            x.Created,
                            x.Expires,
                            LinkCollection.Self(
                                UrlTemplate.Resolve(Route.Api.ForSystem().UserApiKeys.Template,
                                    new
                                    {
                                        apiKeyId = x.Id,
                                        userId = x.UserId
                                    }, false)));
                    })
                .ToPaginatedCollection(Route.Api.ForSystem().ApiKeys.Template, skip, take, totalResults, bffRequest));
        }
    }
}
