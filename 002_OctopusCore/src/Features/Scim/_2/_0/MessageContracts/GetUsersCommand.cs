/*
 * Request to list users for an identity provider; paging and filtering come only from the
 * inherited count, startIndex and filter fields of ScimGetResources.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class GetUsersCommand : ScimGetResources, IScimCommand, ICommand<GetUsersCommand, GetUsersResponse>
    {
        public GetUsersCommand(IdentityProviderName identityProvider)
        {
            IdentityProvider = identityProvider;
        }

        [Required]
        public IdentityProviderName IdentityProvider { get; set; }
    }
}
