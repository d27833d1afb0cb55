/*
 * Returns one page of a user's API keys, newest first, limited to the keys the caller may view.
 * The store query filters by user and sorts by creation time. The access check then runs in
 * memory, and only after that is the page cut, so both the page and the total count reflect
 * visible keys only.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ApiKeys.Mapping;
using Octopus.Core.Features.ApiKeys.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using Octopus.Core.Model.Users;

namespace Octopus.Core.Features.ApiKeys
{
    class GetUserApiKeysRequestHandler : IHandleRequest<GetUserApiKeysRequest, ResourceCollection<Resources.ApiKeyResource>>
    {
        private readonly IAccessChecker<ApiKey> apiKeyAccessChecker;
        private readonly IReadOnlyDocumentStore<ApiKey, string> apiKeyDocumentStore;

        public GetUserApiKeysRequestHandler(IAccessChecker<ApiKey> apiKeyAccessChecker,
            IReadOnlyDocumentStore<ApiKey, string> apiKeyDocumentStore)
        {
            this.apiKeyAccessChecker = apiKeyAccessChecker;
            this.apiKeyDocumentStore = apiKeyDocumentStore;
        }

        public async Task<ResourceCollection<Resources.ApiKeyResource>> Handle(GetUserApiKeysRequest request, CancellationToken cancellationToken)
        {
            // 0 and 30 are passed as the default skip and take for when the request leaves them
            // unset.
            var (skip, take) = request.GetPaginationValues(0, 30);
            // The whole filtered list is materialised because CanView is evaluated per key in
            // memory, not inside the store query.
            var unpagedResults = (await apiKeyDocumentStore.Query()
                    .Where(key => key.UserId == request.UserId)
                    .OrderByDescending(key => key.Created)
                    .ToListAsync(cancellationToken))
                .Where(apiKey => apiKeyAccessChecker.CanView(apiKey).IsAllowed)
                .ToList();

            // Paging after the access filter keeps pages full. For example, with 40 visible keys,
            // skip 30 and take 30 return keys 31 to 40, and the total stays 40.
            var pagedResults = unpagedResults.Skip(skip).Take(take).ToList();
            var pagedResultsAsResources = pagedResults.Select(a => a.ToApiKeyResource());

            // The count passed is the number of visible keys, not the size of this page.
            return pagedResultsAsResources.ToPaginatedCollection(Route.Api.ForSystem().UserApiKeys.Template, skip, take, unpagedResults.Count, request);
        }
    }
}
