/*
 * A command that changes one tag set, named by its space and id. Name is required, while the
 * description, sort order, tags, scopes and type are optional and have defaults.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.TagSets.MessageContracts;

[MessageContract]
public class ModifyTagSetCommand : ICommand<ModifyTagSetCommand, ModifyTagSetResponse>, ISpaceScoped
{
    protected ModifyTagSetCommand()
    {
    }

    public ModifyTagSetCommand(SpaceId spaceId, TagSetId id, string name)
    {
        SpaceId = spaceId;
        Id = id;
        Name = name;
    }

    [Required] public SpaceId SpaceId { get; set; }

    [Required] public TagSetId Id { get; set; }

    /// <summary>
    /// If Name is missing, validation fails with this user-facing message.
    /// </summary>
    [Required(ErrorMessage = "Please enter a Tag Set name.")]
    public string Name { get; set; }

    [Optional] public string Description { get; set; } = string.Empty;

    [Optional] public int SortOrder { get; set; }

    /// <summary>
    /// Defaults to an empty list, so a command built without tags carries none rather than null.
    /// </summary>
    [Optional] public IReadOnlyList<TagResource> Tags { get; set; } = [];

    /// <summary>
    /// Leaving Scopes out does not mean no scopes: it defaults to a single Tenant scope.
    /// </summary>
    [Optional] public TagSetScope[] Scopes { get; set; } = [TagSetScopes.Tenant];

    /// <summary>
    /// If no Type is given, MultiSelect is used.
    /// </summary>
    [Optional] public TagSetType Type { get; set; } = TagSetTypes.MultiSelect;
}
