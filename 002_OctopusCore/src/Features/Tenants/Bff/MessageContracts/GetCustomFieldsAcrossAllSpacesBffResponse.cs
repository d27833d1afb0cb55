/*
 * Response wrapping the custom field resources that passed the handler's space and scope filters
 * in a required array. The array is empty when none match.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

[Experimental]
public class GetCustomFieldsAcrossAllSpacesBffResponse : IResponse
{
    public GetCustomFieldsAcrossAllSpacesBffResponse(CustomFieldResource[] customFields)
    {
        CustomFields = customFields;
    }

    [Required] 
    public CustomFieldResource[] CustomFields { get; set; }
}
