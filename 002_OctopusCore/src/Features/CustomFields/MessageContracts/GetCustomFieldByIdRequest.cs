/*
 * Request for a single custom field, identified by both its space and its id, answered by
 * GetCustomFieldByIdResponse. Both values are required, and the protected constructor lets a
 * serializer build it.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.CustomFields;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.CustomFields.MessageContracts
{
    public class GetCustomFieldByIdRequest : IRequest<GetCustomFieldByIdRequest, GetCustomFieldByIdResponse>
    {
        protected GetCustomFieldByIdRequest()
        {
        }

        public GetCustomFieldByIdRequest(SpaceId spaceId, CustomFieldId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required] public SpaceId SpaceId { get; set; }

        [Required] public CustomFieldId Id { get; set; }
    }
}
