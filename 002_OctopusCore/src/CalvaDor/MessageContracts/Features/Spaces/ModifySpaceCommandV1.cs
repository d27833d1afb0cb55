/*
 * Defines a system-scoped command that carries a space's id, name and slug as required values plus
 * optional settings and manager lists, and a response that wraps a SpaceResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Users;

namespace CalvaDor.MessageContracts.Features.Spaces;

/// <summary>
/// Replaces the settings of a space and its space managers; the space's own managers team must
/// stay in the list of manager teams.
/// </summary>
[MessageContract]
public class ModifySpaceCommandV1 : ICommand<ModifySpaceCommandV1, ModifySpaceResponseV1>, ISystemScoped
{
    /// <summary>
    /// Protected, so only derived types or reflection can create the command without an id, name
    /// and slug.
    /// </summary>
    protected ModifySpaceCommandV1()
    {
    }

    public ModifySpaceCommandV1(SpaceId id, string name, SpaceSlug slug)
    {
        Id = id;
        Name = name;
        Slug = slug;
    }

    [Required]
    public SpaceId Id { get; set; } = default!;

    [Required]
    public string Name { get; set; } = default!;

    [Required]
    public SpaceSlug Slug { get; set; } = default!;

    [Optional]
    public string? Description { get; set; }

    /// <summary>
    /// A plain bool, not bool? as in CreateSpaceCommandV1, so an omitted value reads as false.
    /// </summary>
    [Optional]
    public bool IsDefault { get; set; }

    [Optional]
    public bool TaskQueueStopped { get; set; }

    [Optional]
    public ReferenceCollection SpaceManagersTeams { get; set; } = new();

    [Optional]
    public ReferenceCollection<UserId> SpaceManagersTeamMembers { get; set; } = new();
}

[MessageContract]
public class ModifySpaceResponseV1
{
    public ModifySpaceResponseV1(SpaceResource space)
    {
        Space = space;
    }

    [Required]
    public SpaceResource Space { get; set; }
}
