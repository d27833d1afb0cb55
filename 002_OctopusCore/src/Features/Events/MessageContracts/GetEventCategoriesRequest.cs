using System;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Events.MessageContracts
{
    /// <summary>
    /// Asks for event categories, optionally filtered by what they apply to and by space.
    /// </summary>
    [MessageContract]
    public class GetEventCategoriesRequest : IRequest<GetEventCategoriesRequest, GetEventCategoriesResponse>
    {
        [Optional]
        // The area that the event categories should apply to. This is either Site, Environment Specific or Environment Agnostic
        public string? AppliesTo { get; set; }

        /// <summary>
        /// Null SpaceId leaves the request without a space scope.
        /// </summary>
        [Optional]
        public SpaceId? SpaceId { get; set; }
    }
}
