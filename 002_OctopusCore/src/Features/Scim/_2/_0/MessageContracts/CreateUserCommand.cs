/*
 * Request to create a user, built from a user name passed to the base user type plus the identity
 * provider the request concerns; its reply type is CreateUserResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class CreateUserCommand : ScimUser, IScimCommand, ICommand<CreateUserCommand, CreateUserResponse>
    {
        public CreateUserCommand(IdentityProviderName identityProvider, string userName) : base(userName)
        {
            IdentityProvider = identityProvider;
        }

        [Required] public IdentityProviderName IdentityProvider { get; set; }
    }
}
