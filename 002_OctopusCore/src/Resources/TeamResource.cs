using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Resources;

/// <summary>
/// A team as the API carries it: its members, the external security groups whose members also
/// belong to it, what may be changed about it, and the space it sits in (none for a system team).
/// </summary>
public class TeamResource : Resource
{
    public string Name { get; set; } = default!;

    public string Slug { get; set; } = default!;

    public string Description { get; set; } = string.Empty;

    public SpaceId? SpaceId { get; set; }

    public ReferenceCollection<UserId> MemberUserIds { get; set; } = new();

    public NamedReferenceItemCollection ExternalSecurityGroups { get; set; } = new();

    public bool CanBeDeleted { get; set; }

    public bool CanBeRenamed { get; set; }

    public bool CanChangeRoles { get; set; }

    public bool CanChangeMembers { get; set; }

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
