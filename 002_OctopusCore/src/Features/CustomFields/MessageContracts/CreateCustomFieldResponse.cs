/*
 * Response returning the custom field resource produced by a create command; the protected
 * constructor is for serializers.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Features.CustomFields.MessageContracts
{
    public class CreateCustomFieldResponse : IResponse
    {
        protected CreateCustomFieldResponse()
        {
        }

        public CreateCustomFieldResponse(CustomFieldResource resource)
        {
            Resource = resource;
        }

        [Required] public CustomFieldResource Resource { get; set; }
    }
}
