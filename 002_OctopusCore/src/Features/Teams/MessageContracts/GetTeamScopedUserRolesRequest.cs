/*
 * Request contract for the scoped user roles of a single team, named by the required Id. It
 * implements IOptionalPaginationRequest, so Skip and Take are optional nullable ints that carry
 * the pagination validator and description attributes.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.Features.Teams.MessageContracts
{
    [MessageContract]
    public class GetTeamScopedUserRolesRequest : IRequest<GetTeamScopedUserRolesRequest,
        GetTeamScopedUserRolesResponse>, IOptionalPaginationRequest
    {
        protected GetTeamScopedUserRolesRequest()
        {
        }

        /// <summary>
        /// The public constructor sets only Id. SpaceId and the paging values stay at their
        /// defaults unless assigned.
        /// </summary>
        public GetTeamScopedUserRolesRequest(TeamId id)
        {
            Id = id;
        }

        [Required] public TeamId Id { get; set; }

        [Optional]
        public SpaceId SpaceId { get; set; }
        [Optional, PaginationSkipValidator, PaginationSkipDescription]
        public int? Skip { get; set; }
        [Optional, PaginationTakeValidator, PaginationTakeDescription]
        public int? Take { get; set; }
    }
}
