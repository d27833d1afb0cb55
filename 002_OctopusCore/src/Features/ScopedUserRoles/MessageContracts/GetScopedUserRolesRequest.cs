/*
 * Request to list scoped user roles, optionally within a space and optionally paged through Skip
 * and Take, each checked by its pagination validator attribute.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ScopedUserRoles.MessageContracts
{
    [MessageContract]
    public class GetScopedUserRolesRequest : IRequest<GetScopedUserRolesRequest, GetScopedUserRolesResponse>,
        IOptionalPaginationRequest
    {
        [Optional] public SpaceId? SpaceId { get; set; }

        /// <summary>
        /// Skip and Take are nullable, so a request that leaves them unset gives no paging values.
        /// </summary>
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }
}
