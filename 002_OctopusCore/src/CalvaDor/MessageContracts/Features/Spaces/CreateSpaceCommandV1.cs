using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Users;

namespace CalvaDor.MessageContracts.Features.Spaces;

/// <summary>
/// Creates a space with its space managers: the teams given, and a new managers team holding the
/// users given. A missing slug is generated from the name; missing options keep the new space's
/// defaults.
/// </summary>
[MessageContract]
public class CreateSpaceCommandV1 : ICommand<CreateSpaceCommandV1, CreateSpaceResponseV1>, ISystemScoped
{
    protected CreateSpaceCommandV1()
    {
    }

    public CreateSpaceCommandV1(string name)
    {
        Name = name;
    }

    [Required]
    public string Name { get; set; } = default!;

    [Optional]
    public SpaceSlug? Slug { get; set; }

    [Optional]
    public string? Description { get; set; }

    [Optional]
    public bool? IsDefault { get; set; }

    [Optional]
    public bool? TaskQueueStopped { get; set; }

    [Optional]
    public ReferenceCollection SpaceManagersTeams { get; set; } = new();

    [Optional]
    public ReferenceCollection<UserId> SpaceManagersTeamMembers { get; set; } = new();
}

[MessageContract]
public class CreateSpaceResponseV1
{
    public CreateSpaceResponseV1(SpaceResource space)
    {
        Space = space;
    }

    [Required]
    public SpaceResource Space { get; set; }
}
