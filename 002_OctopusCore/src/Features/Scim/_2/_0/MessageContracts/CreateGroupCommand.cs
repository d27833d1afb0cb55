/*
 * Carries a request to create a group: the inherited group fields, with the display name set here,
 * plus the identity provider the request concerns, paired with CreateGroupResponse as its reply
 * type.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class CreateGroupCommand : ScimGroup, IScimCommand, ICommand<CreateGroupCommand, CreateGroupResponse>
    {
        public CreateGroupCommand(IdentityProviderName identityProvider, string displayName)
        {
            DisplayName = displayName;
            IdentityProvider = identityProvider;
        }

        [Required]
        public IdentityProviderName IdentityProvider { get; set; }
    }
}
