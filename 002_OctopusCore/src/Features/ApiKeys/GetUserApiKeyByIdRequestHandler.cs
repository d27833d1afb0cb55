/*
 * Handles a request for one API key of a given user. It loads the key by id from the read-only
 * store and maps it to an ApiKeyResource, refusing a key whose owner differs from the user named
 * in the request.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ApiKeys.MessageContracts;
using Octopus.Core.Features.ApiKeys.Mapping;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Persistence;
using Octopus.Core.Model.Users;

namespace Octopus.Core.Features.ApiKeys
{
    public class GetUserApiKeyByIdRequestHandler : IHandleRequest<GetUserApiKeyByIdRequest, ApiKeyResource>
    {
        readonly IReadOnlyDocumentStore<ApiKey, string> apiKeyStore;

        public GetUserApiKeyByIdRequestHandler(IReadOnlyDocumentStore<ApiKey, string> apiKeyStore)
        {
            this.apiKeyStore = apiKeyStore;
        }

        async Task<ApiKeyResource> IHandleRequest<GetUserApiKeyByIdRequest, ApiKeyResource>.Handle(GetUserApiKeyByIdRequest request, CancellationToken cancellationToken)
        {
            var apiKey = await apiKeyStore.GetAsync(request.Id.Value, cancellationToken);

            // Ownership check: a key that exists but belongs to another user yields a
            // DomainException instead of the resource.
            if (apiKey.UserId != request.UserId)
                throw new DomainException("This ApiKey does not belong to the specified user.");

            return apiKey.ToApiKeyResource();
        }
    }
}
