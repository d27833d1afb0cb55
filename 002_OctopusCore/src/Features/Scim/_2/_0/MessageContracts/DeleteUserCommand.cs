/*
 * Request to delete one user, identified by a UserId value rather than a plain string (serialized
 * as userId), together with the identity provider the request concerns; its reply type is the
 * empty DeleteUserResponse.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class DeleteUserCommand : IScimCommand, ICommand<DeleteUserCommand, DeleteUserResponse>
    {
        public DeleteUserCommand(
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
