/*
 * Requests the list of event agents. The space id is optional, and the IRequest type arguments tie
 * the request to GetEventAgentsResponse.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Events.MessageContracts
{
    [MessageContract]
    public class GetEventAgentsRequest : IRequest<GetEventAgentsRequest, GetEventAgentsResponse>
    {
        [Optional]
        public SpaceId? SpaceId { get; set; }
    }
}
