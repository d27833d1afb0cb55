/*
 * Event contract carrying a whole deleted ApiKey. It is marked obsolete with the error flag set,
 * so any code that references it fails to compile and must switch to UserApiKeyDeletedEventV2.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Model.Users;

namespace Octopus.Core.Features.ApiKeys.MessageContracts
{
    [MessageContract]
    [Obsolete("Please use UserApiKeyDeletedEventV2", true)]
    public class UserApiKeyDeletedEvent : IEvent
    {
        public UserApiKeyDeletedEvent(ApiKey apiKey)
        {
            ApiKey = apiKey;
        }

        [Required]
        public ApiKey ApiKey { get; }
    }
}
