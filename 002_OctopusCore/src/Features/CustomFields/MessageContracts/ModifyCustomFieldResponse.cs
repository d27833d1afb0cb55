/*
 * Response returning the custom field resource after a modify command has been applied.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Features.CustomFields.MessageContracts
{
    public class ModifyCustomFieldResponse : IResponse
    {
        protected ModifyCustomFieldResponse()
        {
        } // Deserialisation

        public ModifyCustomFieldResponse(CustomFieldResource resource)
        {
            Resource = resource;
        }

        [Required] public CustomFieldResource Resource { get; set; }
    }
}
