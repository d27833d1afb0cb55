/*
 * Command to create a custom field in a space, answered by CreateCustomFieldResponse. The
 * constructor sets the required space, name and scopes. Description, sort order and values are
 * optional and start as an empty string, zero and an empty list. Type is required but starts as
 * multi-select, so it already has a value when a caller leaves it unset.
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
    public class CreateCustomFieldCommand : ICommand<CreateCustomFieldCommand, CreateCustomFieldResponse>
    {
        protected CreateCustomFieldCommand()
        {
        }

        public CreateCustomFieldCommand(SpaceId spaceId, string name, CustomFieldScope[] scopes)
        {
            SpaceId = spaceId;
            Name = name;
            Scopes = scopes;
        }

        [Required] public SpaceId SpaceId { get; set; }

        [Optional] public string Description { get; set; } = string.Empty;

        /// <summary>
        /// This custom message is what a caller sees when Name is missing.
        /// </summary>
        [Required(ErrorMessage = "Please enter a Custom Field name.")]
        public string Name { get; set; }

        [Optional] public int SortOrder { get; set; }

        [Optional]
        public IReadOnlyList<CustomFieldValueResource> Values { get; set; } = Array.Empty<CustomFieldValueResource>();

        [Required]
        public CustomFieldScope[] Scopes { get; set; }

        [Required] public CustomFieldType Type { get; set; } = CustomFieldTypes.MultiSelect;
    }
}
