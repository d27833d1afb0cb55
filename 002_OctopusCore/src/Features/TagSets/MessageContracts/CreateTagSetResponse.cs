/*
 * Returns the created tag set to the sender of a CreateTagSetCommand; the resource is the
 * response's single required field.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.TagSets.MessageContracts
{
    [MessageContract]
    public class CreateTagSetResponse
    {
        protected CreateTagSetResponse()
        {
        }

        public CreateTagSetResponse(TagSetResource resource)
        {
            this.Resource = resource;
        }

        [Required]
        public TagSetResource Resource { get; set; }
    }
}
