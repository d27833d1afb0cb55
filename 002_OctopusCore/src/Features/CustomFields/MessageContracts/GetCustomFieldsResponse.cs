/*
 * Response holding a paginated collection of custom field resources for a GetCustomFieldsRequest;
 * the protected constructor is for serializers.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Features.CustomFields.MessageContracts
{
    public class GetCustomFieldsResponse : IResponse
    {
        protected GetCustomFieldsResponse()
        {
        }

        public GetCustomFieldsResponse(PaginatedCollection<CustomFieldResource> resources)
        {
            Resources = resources;
        }

        [Required] public PaginatedCollection<CustomFieldResource> Resources { get; set; }
    }
}
