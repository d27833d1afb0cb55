/*
 * Command contract asking for a new API key for a user, answered with an ApiKeyCreatedResource.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.ApiKeys.MessageContracts
{
    [MessageContract]
    public class CreateUserApiKeyCommand : ICommand<CreateUserApiKeyCommand, ApiKeyCreatedResource>, ISystemScoped
    {
        protected CreateUserApiKeyCommand()
        {
        }

        public CreateUserApiKeyCommand(UserId userId)
        {
            UserId = userId;
        }

        [Required]
        public UserId UserId { get; set; }

        [Optional]
        public string Purpose { get; set; }
        /// <summary>
        /// Expires starts as DateTimeOffset.MinValue rather than null. Because
        /// NullValueHandling.Include keeps explicit nulls, an explicit null in the JSON can be told
        /// apart from an omitted property.
        /// </summary>
        [CalvaDor.MessageContracts.Base.Attributes.Optional]
        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public DateTimeOffset? Expires { get; set; } = DateTimeOffset.MinValue;
    }
}
