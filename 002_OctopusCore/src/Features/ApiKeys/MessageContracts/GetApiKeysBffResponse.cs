/*
 * Response contract wrapping a resource collection of ApiKeyWithUserBffResource. Each entry pairs
 * an API key's purpose, masked value, dates and links with a UserResource.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.ApiKeys.MessageContracts
{
    [MessageContract]
    public class GetApiKeysBffResponse
    {
        public GetApiKeysBffResponse(ResourceCollection<ApiKeyWithUserBffResource> apiKeys)
        {
            ApiKeys = apiKeys;
        }

        [Required]
        public ResourceCollection<ApiKeyWithUserBffResource> ApiKeys { get; set; }
    }

    [MessageContract]
    public class ApiKeyWithUserBffResource
    {
        /// <summary>
        /// Every property is set through this constructor; only Expires may be null, and it is the
        /// only one marked optional.
        /// </summary>
        public ApiKeyWithUserBffResource(UserId id, string purpose, UserResource user, SensitiveValue apiKey, DateTimeOffset created, DateTimeOffset? expires, LinkCollection links)
        {
            Id = id;
            Purpose = purpose;
            User = user;
            ApiKey = apiKey;
            Created = created;
            Expires = expires;
            Links = links;
        }
        [Required]
        public UserId Id { get; set; }
        [Required]
        public string Purpose { get; set; }
        [Required]
        public UserResource User { get; set; }
        /// <summary>
        /// As a SensitiveValue, this carries a presence flag and a hint rather than the key text.
        /// </summary>
        [Required]
        public SensitiveValue ApiKey { get; set; }
        [Required]
        public DateTimeOffset Created { get; set; }
        [Optional]
        public DateTimeOffset? Expires { get; set; }
        [Required]
        public LinkCollection Links { get; set; }
    }
}
