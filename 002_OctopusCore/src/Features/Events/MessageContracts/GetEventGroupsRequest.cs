using System;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Events.MessageContracts
{
    /// <summary>
    /// Asks for event groups, optionally filtered by what they apply to and by space.
    /// </summary>
    [MessageContract]
    public class GetEventGroupsRequest : IRequest<GetEventGroupsRequest, GetEventGroupsResponse>
    {
        [Optional]
        // The area that the event groups should apply to. This is either Site, Environment Specific or Environment Agnostic
        public string? AppliesTo { get; set; }

        [Optional]
        public SpaceId? SpaceId { get; set; }
    }
}
