/*
 * Request to replace a whole user: the full user body is built from a user name through ScimUser,
 * plus the UserId of the user being replaced (serialized as userId) and the identity provider it
 * concerns.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class ReplaceUserCommand : ScimUser, IScimCommand, ICommand<ReplaceUserCommand, ReplaceUserResponse>
    {
        public ReplaceUserCommand(IdentityProviderName identityProvider, string userName, UserId userId) : base(userName)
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
