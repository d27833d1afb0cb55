/*
 * Request contract for a lightweight team lookup. It may be narrowed by a space, by a system-only
 * flag and by explicit team ids, all of which are optional.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.Features.Teams.MessageContracts
{
    [MessageContract]
    public class GetTeamsLookupBffRequest : IRequest<GetTeamsLookupBffRequest, GetTeamsLookupBffResponse>, IMixedScoped
    {
        [Optional]
        public bool? SystemOnly { get; set; }

        [Optional]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// Ids defaults to an empty array, so an omitted value arrives as empty rather than null.
        /// </summary>
        [Optional] public TeamId[] Ids { get; set; } = [];
    }
}
