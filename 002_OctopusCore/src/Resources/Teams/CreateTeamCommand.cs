using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Resources.Teams;

/// <summary>
/// Creates a team with a name, optional slug and description, its members and external security
/// groups; a team without a space is a system team.
/// </summary>
[MessageContract]
public class CreateTeamCommand : ICommand<CreateTeamCommand, CreateTeamResponse>
{
    protected CreateTeamCommand()
    {
    }

    public CreateTeamCommand(string name, ReferenceCollection<UserId> memberUserIds, NamedReferenceItemCollection externalSecurityGroups)
    {
        Name = name;
        MemberUserIds = memberUserIds;
        ExternalSecurityGroups = externalSecurityGroups;
    }

    [Optional]
    public SpaceId? SpaceId { get; set; }

    [Required]
    public string Name { get; set; } = null!;

    [Optional]
    public string? Slug { get; set; }

    [Optional]
    public string? Description { get; set; }

    [Optional]
    public ReferenceCollection<UserId> MemberUserIds { get; set; } = new ReferenceCollection<UserId>();

    [Optional]
    public NamedReferenceItemCollection ExternalSecurityGroups { get; set; } = new NamedReferenceItemCollection();
}
