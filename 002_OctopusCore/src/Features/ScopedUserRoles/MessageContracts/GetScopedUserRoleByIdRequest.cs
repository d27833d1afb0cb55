/*
 * Request for a single scoped user role by its typed id, optionally within a space, answered with
 * GetScopedUserRoleByIdResponse.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Permissions;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ScopedUserRoles.MessageContracts
{
    [MessageContract]
    public class GetScopedUserRoleByIdRequest : IRequest<GetScopedUserRoleByIdRequest, GetScopedUserRoleByIdResponse>
    {
        /// <summary>
        /// The protected parameterless constructor leaves Id unset; other callers must supply the
        /// id through the public constructor.
        /// </summary>
        protected GetScopedUserRoleByIdRequest()
        {
        }

        public GetScopedUserRoleByIdRequest(ScopedUserRoleId id)
        {
            Id = id;
        }

        [Required] public ScopedUserRoleId Id { get; set; }
        [Optional] public SpaceId? SpaceId { get; set; }
    }
}
