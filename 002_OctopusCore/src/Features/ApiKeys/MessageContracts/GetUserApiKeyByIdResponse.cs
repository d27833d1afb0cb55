/*
 * Response carrying one user API key looked up by id; the protected empty constructor exists so a
 * serializer can build it.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ApiKeys.MessageContracts
{
    public class GetUserApiKeyByIdResponse : IResponse
    {
        public GetUserApiKeyByIdResponse(ApiKeyResource apiKey)
        {
            ApiKey = apiKey;
        }

        protected GetUserApiKeyByIdResponse()
        {
        }

        [Required] public ApiKeyResource ApiKey { get; set; }
    }
}
