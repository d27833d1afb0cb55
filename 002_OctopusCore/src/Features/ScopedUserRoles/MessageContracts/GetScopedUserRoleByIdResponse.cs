/*
 * Response carrying the one scoped user role resource found by a get-by-id request.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScopedUserRoles.MessageContracts
{
    [MessageContract]
    public class GetScopedUserRoleByIdResponse
    {
        /// <summary>
        /// The protected constructor leaves ScopedUserRole null; outside code must use the
        /// constructor that takes the resource.
        /// </summary>
        protected GetScopedUserRoleByIdResponse()
        {
        }
        
        public GetScopedUserRoleByIdResponse(ScopedUserRoleResource scopedUserRole)
        {
            ScopedUserRole = scopedUserRole;
        }

        [Required] public ScopedUserRoleResource ScopedUserRole { get; set; }
    }
}
