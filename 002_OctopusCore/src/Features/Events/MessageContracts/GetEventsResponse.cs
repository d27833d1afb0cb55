/*
 * Holds one of two result shapes. The handler fills EventsCsvResource for CSV requests and
 * PaginatedEvents otherwise, leaving the other property null.
 */
using System.Collections.Generic;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Events.MessageContracts
{
    [MessageContract]
    public class GetEventsResponse
    {
        [Optional]
        public IEnumerable<EventCsvResource>? EventsCsvResource { get; set; }

        [Optional]
        public ResourceCollection<EventResource>? PaginatedEvents { get; set; }
    }
}
