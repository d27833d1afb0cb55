/*
 * Requests a single event by its typed id, with an optional space id. The public constructor
 * supplies the required Id. The protected one leaves Id null until it is assigned, and the
 * DataAnnotations Required check rejects a null Id when validation runs.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using OctopusValidationAttributes = System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Events.MessageContracts
{
    [MessageContract]
    public class GetEventRequest : IRequest<GetEventRequest, GetEventResponse>
    {
        protected GetEventRequest() { }
        
        public GetEventRequest(EventId id)
        {
            Id = id;
        }
        
        [Optional]
        public SpaceId? SpaceId { get; set; }
        
        [OctopusValidationAttributes.Required]
        public EventId Id { get; set; }
    }
}
