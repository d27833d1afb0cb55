/*
 * Request contract for a paged team search. It can be narrowed by space, by partial name or by
 * explicit ids, and Skip and Take follow the optional pagination rules.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.Features.Teams.MessageContracts
{
    [MessageContract]
    public class GetTeamsRequest : IRequest<GetTeamsRequest, GetTeamsResponse>, IOptionalPaginationRequest
    {
        [Optional]
        public SpaceId SpaceId { get; set; }

        [Optional]
        public string? PartialName { get; set; }
        [Optional, PaginationSkipValidator, PaginationSkipDescription]
        public int? Skip { get; set; }
        [Optional, PaginationTakeValidator, PaginationTakeDescription]
        public int? Take { get; set; }
        /// <summary>
        /// Ids starts as an empty array, so callers that omit it get no id filter entry rather than
        /// null.
        /// </summary>
        [Optional]
        public TeamId[] Ids { get; set; } = [];
    }
}
