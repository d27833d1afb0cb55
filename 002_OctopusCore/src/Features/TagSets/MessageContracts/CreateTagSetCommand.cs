/*
 * Carries the request to create a tag set in a space, answered by a CreateTagSetResponse. Only the
 * space and name are required; every other property has a default, so a caller may set just those
 * two.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.TagSets.MessageContracts
{
    [MessageContract]
    public class CreateTagSetCommand : ICommand<CreateTagSetCommand, CreateTagSetResponse>, ISpaceScoped
    {
        protected CreateTagSetCommand()
        {
        }

        public CreateTagSetCommand(SpaceId spaceId, string name)
        {
            this.SpaceId = spaceId;
            this.Name = name;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required(ErrorMessage = "Please enter a Tag Set name.")]
        public string Name { get; set; }

        [Optional]
        public string Description { get; set; } = string.Empty;

        [Optional]
        public IReadOnlyList<TagResource> Tags { get; set; } = Array.Empty<TagResource>();

        /// <summary>
        /// Each instance gets its own one-element array, so the scope defaults to Tenant alone when
        /// a caller supplies none.
        /// </summary>
        [Optional]
        public TagSetScope[] Scopes { get; set; } = new TagSetScope[] { TagSetScopes.Tenant };

        [Optional]
        public TagSetType Type { get; set; } = TagSetTypes.MultiSelect;

        /// <summary>
        /// Left unset, the sort order is 0.
        /// </summary>
        [Optional]
        public int SortOrder { get; set; }
    }
}
