using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Features.Users;

namespace CalvaDor.MessageContracts.Features.Spaces;

/// <summary>
/// A space as the API returns it: its names, whether it is the default or a private space, whether its task queue is stopped, its icon and its managers.
/// </summary>
public class SpaceResource : Resource
{
    public string Name { get; set; } = default!;

    public SpaceSlug Slug { get; set; } = default!;

    public string? Description { get; set; }

    public bool IsDefault { get; set; }

    public bool IsPrivate { get; set; }

    public bool TaskQueueStopped { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }

    public IconResource? Icon { get; set; }

    public UserId[] SpaceManagersTeamMembers { get; set; } = [];

    public string[] SpaceManagersTeams { get; set; } = [];
}
