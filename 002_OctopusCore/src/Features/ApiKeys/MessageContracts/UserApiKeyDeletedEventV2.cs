/*
 * Event contract for a deleted user API key, marked obsolete as a warning only. Despite its name,
 * the ApiKeyId property holds a full ApiKeyResource, and it is get-only, so only the public
 * constructor assigns it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.ApiKeys.MessageContracts
{
    [MessageContract]
    /// <summary>
    /// This is now driven by ApiKeyDeletedDomainEvent
    /// </summary>
    [Obsolete("This is now driven by ApiKeyDeletedDomainEvent")]
    public class UserApiKeyDeletedEventV2 : IEvent
    {
        public UserApiKeyDeletedEventV2(ApiKeyResource apiKeyId)
        {
            ApiKeyId = apiKeyId;
        }

        protected UserApiKeyDeletedEventV2()
        {
        }

        [Required]
        public ApiKeyResource ApiKeyId { get; }
    }
}
