/*
 * Request to read one user, identified by a UserId value serialized as userId, for a given
 * identity provider; its reply type, GetUserResponse, carries the user with id and meta block.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class GetUserCommand : IScimCommand, ICommand<GetUserCommand, GetUserResponse>
    {
        public GetUserCommand(
            IdentityProviderName identityProvider,
            UserId userId)
        {
            UserId = userId;
            IdentityProvider = identityProvider;
        }

        [JsonProperty(PropertyName = "userId")]
        [Required]
        public UserId UserId { get; set; }

        [Required]
        public IdentityProviderName IdentityProvider { get; set; }
    }
}
