/*
 * Response carrying a user's API keys as a resource collection; the protected empty constructor
 * lets a serializer build it before ApiKeys is set.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ApiKeys.MessageContracts
{
    public class GetUserApiKeysResponse : IResponse
    {
        public GetUserApiKeysResponse(ResourceCollection<ApiKeyResource> apiKeys)
        {
            ApiKeys = apiKeys;
        }

        protected GetUserApiKeysResponse()
        {
        }

        [Required] public ResourceCollection<ApiKeyResource> ApiKeys { get; set; }
    }
}
