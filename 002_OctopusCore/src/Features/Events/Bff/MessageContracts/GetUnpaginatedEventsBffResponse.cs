/*
 * Carries the events found for the unpaginated events request as a ResourceCollection. The public
 * constructor takes the already-built page.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Events.Bff.MessageContracts
{
    [ExperimentalAttribute]
    [MessageContract]
    public class GetUnpaginatedEventsBffResponse
    {
        // For serialization
        protected GetUnpaginatedEventsBffResponse() {}

        public GetUnpaginatedEventsBffResponse(ResourceCollection<EventResource> events)
        {
            Events = events;
        }
        
        /// <summary>
        /// Marked required, so a response always carries a collection, even an empty one.
        /// </summary>
        [Required]
        public ResourceCollection<EventResource> Events { get; set; }
    }
}
