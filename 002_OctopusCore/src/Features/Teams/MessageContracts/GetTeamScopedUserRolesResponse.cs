/*
 * Response contract wrapping a ResourceCollection of ScopedUserRoleResource for one team's roles.
 * The collection is required and is set from the public constructor.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Teams.MessageContracts
{
    [MessageContract]
    public class GetTeamScopedUserRolesResponse
    {
        protected GetTeamScopedUserRolesResponse()
        {
        }

        public GetTeamScopedUserRolesResponse(ResourceCollection<ScopedUserRoleResource> scopedUserRoleResources)
        {
            ScopedUserRoleResources = scopedUserRoleResources;
        }

        [Required] public ResourceCollection<ScopedUserRoleResource> ScopedUserRoleResources { get; set; }
    }
}
