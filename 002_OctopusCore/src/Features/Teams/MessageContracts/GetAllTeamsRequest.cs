/*
 * Request contract for all teams. It is IMixedScoped with an optional SpaceId, so it may be sent
 * with or without a space.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Teams.MessageContracts
{
    [MessageContract]
    public class GetAllTeamsRequest : IRequest<GetAllTeamsRequest, GetAllTeamsResponse>, IMixedScoped
    {
        [Optional]
        public SpaceId SpaceId { get; set; }
    }
}
