/*
 * Request for every custom field in one space, answered by GetAllCustomFieldsResponse; the space
 * id is its only, required, value.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.CustomFields.MessageContracts
{
    public class GetAllCustomFieldsRequest : IRequest<GetAllCustomFieldsRequest, GetAllCustomFieldsResponse>
    {
        protected GetAllCustomFieldsRequest()
        {
        }

        public GetAllCustomFieldsRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required] public SpaceId SpaceId { get; set; }
    }
}
