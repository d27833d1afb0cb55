/*
 * Describes a named, space-scoped set of tags with a sort order, the scopes it applies to and a
 * selection type. New sets default to tenant scope and multi-select. An IsSystem flag marks the
 * set.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Security;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Resources;

public class TagSetResource : Resource<string>, INamedResource, IHaveSpaceResource
{
    public TagSetResource(string name)
    {
        Name = name;
        Tags = new List<TagResource>();
    }

    /// <summary>
    /// Leaves Name and Tags unset. The property initializers for Scopes and Type still run under
    /// this constructor.
    /// </summary>
    protected TagSetResource()
    {
    }

    [Required(ErrorMessage = "Please enter a Tag Set name.")]
    public string Name { get; set; }
    public string Description { get; set; }
    public int SortOrder { get; set; }
    public IList<TagResource> Tags { get; set; }

    /// <summary>
    /// Each instance starts with a fresh list holding only the tenant scope.
    /// </summary>
    public IList<TagSetScope> Scopes { get; set; } = new List<TagSetScope>() { TagSetScopes.Tenant };

    public TagSetType Type { get; set; } = TagSetTypes.MultiSelect;
    public SpaceId SpaceId { get; set; }
    public bool IsSystem { get; set; }
}
