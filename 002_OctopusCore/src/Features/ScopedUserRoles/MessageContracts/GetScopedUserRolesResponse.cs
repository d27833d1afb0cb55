/*
 * Response wrapping the collection of scoped user role resources returned by a list request; the
 * contract marks the collection required.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScopedUserRoles.MessageContracts
{
    [MessageContract]    
    public class GetScopedUserRolesResponse
    {
        public GetScopedUserRolesResponse(ResourceCollection<ScopedUserRoleResource> resources)
        {
            Resources = resources;
        }       
        
        [Required]
        public ResourceCollection<ScopedUserRoleResource> Resources { get; set; }
    }
}
