/*
 * Requests the event document types, with an optional space id. The IRequest type arguments pair
 * it with GetEventDocumentTypesResponse.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Events.MessageContracts
{
    [MessageContract]
    public class GetEventDocumentTypesRequest : IRequest<GetEventDocumentTypesRequest, GetEventDocumentTypesResponse>
    {
        [Optional]
        public SpaceId? SpaceId { get; set; }
    }
}
