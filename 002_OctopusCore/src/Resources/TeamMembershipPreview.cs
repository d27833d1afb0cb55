/*
 * Captures the same user-to-team relationship as TeamMembership, but takes typed inputs. These are
 * a TeamId, a named reference collection and a read-only set of member ids. Each external security
 * group on the team is kept only if the user also carries it.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Resources;

public class TeamMembershipPreview
{
    public TeamMembershipPreview() { } // For Newtonsoft.Json

    public TeamMembershipPreview(IUser user, TeamId teamId, string teamName, NamedReferenceItemCollection externalSecurityGroups,
        IReadOnlySet<UserId> memberUserIds, SpaceId spaceId)
    {
        UserId = user.Id;
        TeamId = teamId;
        TeamName = teamName;
        var userExternalGroups = new HashSet<string>(user.GetSecurityGroups());
        ExternalSecurityGroups = externalSecurityGroups.Where(e => userExternalGroups.Contains(e.Id)).ToArray();
        // memberUserIds is a set, so this is a set lookup. Being in a matching external group does
        // not make IsDirectlyAssigned true.
        IsDirectlyAssigned = memberUserIds.Contains(user.Id);
        SpaceId = spaceId;
    }

    public UserId UserId { get; set; }
    public TeamId TeamId { get; set; }
    public string TeamName { get; set; }
    public bool IsDirectlyAssigned { get; set; }
    public NamedReferenceItem[] ExternalSecurityGroups { get; set; }
    public SpaceId SpaceId { get; set; }
}
