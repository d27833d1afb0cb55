/*
 * Command carrying a space and a list of custom field ids to sort, answered by an empty
 * SortCustomFieldsResponse. Both values are required, and the protected constructor is for
 * serializers.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.CustomFields;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.CustomFields.MessageContracts
{
    public class SortCustomFieldsCommand : ICommand<SortCustomFieldsCommand, SortCustomFieldsResponse>
    {
        protected SortCustomFieldsCommand()
        {
        }

        public SortCustomFieldsCommand(SpaceId spaceId, IReadOnlyList<CustomFieldId> ids)
        {
            SpaceId = spaceId;
            Ids = ids;
        }

        [Required] public SpaceId SpaceId { get; set; }

        /// <summary>
        /// A list is used rather than a set, so the ids keep the order they were given in.
        /// </summary>
        [Required] public IReadOnlyList<CustomFieldId> Ids { get; set; }
    }
}
