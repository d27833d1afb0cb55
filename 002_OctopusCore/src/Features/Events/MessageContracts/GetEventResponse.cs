/*
 * Wraps a single event resource in a required property. The protected constructor leaves it null
 * until it is set, while the public one assigns it directly.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Events.MessageContracts
{
    [MessageContract]
    public class GetEventResponse
    {
        protected GetEventResponse() {}

        public GetEventResponse(EventResource eventResource)
        {
            EventResource = eventResource;
        }

        [Required]
        public EventResource EventResource { get; set; }
    }
}
