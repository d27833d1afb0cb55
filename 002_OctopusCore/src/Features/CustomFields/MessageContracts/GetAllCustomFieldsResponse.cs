/*
 * Response holding the custom fields of a space as an array of resources; the protected
 * constructor is for serializers.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Features.CustomFields.MessageContracts
{
    public class GetAllCustomFieldsResponse : IResponse
    {
        protected GetAllCustomFieldsResponse()
        {
        }

        public GetAllCustomFieldsResponse(CustomFieldResource[] resources)
        {
            Resources = resources;
        }

        [Required] public CustomFieldResource[] Resources { get; set; }
    }
}
