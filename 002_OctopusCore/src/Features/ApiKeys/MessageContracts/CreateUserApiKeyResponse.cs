/*
 * Response carrying the API key just created for a user; the protected parameterless constructor
 * lets a serializer build it before ApiKey is set.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ApiKeys.MessageContracts
{
    public class CreateUserApiKeyResponse : IResponse
    {
        protected CreateUserApiKeyResponse()
        {
        }

        public CreateUserApiKeyResponse(ApiKeyCreatedResource apiKey)
        {
            ApiKey = apiKey;
        }

        [Required] public ApiKeyCreatedResource ApiKey { get; set; }
    }
}
