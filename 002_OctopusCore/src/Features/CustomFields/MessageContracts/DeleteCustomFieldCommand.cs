/*
 * Command to delete the custom field with the given id in the given space, answered by an empty
 * DeleteCustomFieldResponse. Both values are required, and the protected constructor is for
 * serializers.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.CustomFields;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.CustomFields.MessageContracts
{
    public class DeleteCustomFieldCommand : ICommand<DeleteCustomFieldCommand, DeleteCustomFieldResponse>
    {
        protected DeleteCustomFieldCommand()
        {
        }

        public DeleteCustomFieldCommand(SpaceId spaceId, CustomFieldId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required] public SpaceId SpaceId { get; set; }

        [Required] public CustomFieldId Id { get; set; }
    }
}
