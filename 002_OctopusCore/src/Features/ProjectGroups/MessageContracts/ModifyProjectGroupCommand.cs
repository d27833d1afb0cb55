/*
 * Command to change an existing project group in a space, answered with
 * ModifyProjectGroupResponse. The constructor sets only the required SpaceId, Id and Name;
 * Description and Slug stay null unless they are assigned separately.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources.Validation;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectGroups.MessageContracts;

[MessageContract]
public class ModifyProjectGroupCommand : ICommand<ModifyProjectGroupCommand, ModifyProjectGroupResponse>, ISpaceScoped
{
    protected ModifyProjectGroupCommand()
    {
    }

    public ModifyProjectGroupCommand(SpaceId spaceId, ProjectGroupId id, string name)
    {
        SpaceId = spaceId;
        Id = id;
        Name = name;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectGroupId Id { get; set; }

    /// <summary>
    /// Name must pass the MustBeAValidName check as well as being present.
    /// </summary>
    [Required]
    [MustBeAValidName]
    public string Name { get; set; }

    [Optional]
    public string Description { get; set; }

    [Optional]
    public string Slug { get; set; }
}
