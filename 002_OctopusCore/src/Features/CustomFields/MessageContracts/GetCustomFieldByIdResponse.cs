/*
 * Response carrying the one custom field found by id; the protected constructor exists so a
 * serializer can build it.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Features.CustomFields.MessageContracts
{
    public class GetCustomFieldByIdResponse : IResponse
    {
        protected GetCustomFieldByIdResponse() { }

        public GetCustomFieldByIdResponse(CustomFieldResource resource)
        {
            Resource = resource;
        }

        [Required] public CustomFieldResource Resource { get; set; }
    }
}
