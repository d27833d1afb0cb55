/*
 * Command to update an existing custom field identified by space and id, answered by
 * ModifyCustomFieldResponse. Only SpaceId, Id and Name are required. Description, scopes, sort
 * order, values and type start as an empty string, an empty array, zero, an empty list and
 * multi-select.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.CustomFields;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.CustomFields.MessageContracts
{
    public class ModifyCustomFieldCommand : ICommand<ModifyCustomFieldCommand, ModifyCustomFieldResponse>
    {
        protected ModifyCustomFieldCommand()
        {
        }

        public ModifyCustomFieldCommand(SpaceId spaceId, CustomFieldId id, string name)
        {
            SpaceId = spaceId;
            Id = id;
            Name = name;
        }

        [Required] public SpaceId SpaceId { get; set; }

        [Required] public CustomFieldId Id { get; set; }

        [Optional] public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Unlike the create command, Scopes is optional here and starts as an empty array.
        /// </summary>
        [Optional] public CustomFieldScope[] Scopes { get; set; } = Array.Empty<CustomFieldScope>();

        [Required(ErrorMessage = "Please enter a Custom Field Set name.")]
        public string Name { get; set; }

        [Optional] public int SortOrder { get; set; }

        [Optional]
        public IReadOnlyList<CustomFieldValueResource> Values { get; set; } = Array.Empty<CustomFieldValueResource>();

        /// <summary>
        /// Type is optional here though required when creating, and it starts as multi-select when
        /// a caller leaves it unset.
        /// </summary>
        [Optional] public CustomFieldType Type { get; set; } = CustomFieldTypes.MultiSelect;
    }
}
