/*
 * Models a team whose members and external security groups can be edited, unlike the fixed
 * Everyone team. Members are held as TeamMember values in a read-only set, and groups in the
 * TeamExternalSecurityGroups set from the base class. Each change method builds a fresh HashSet
 * and assigns it, so a set read before a change still holds the earlier contents. The TeamId
 * constructor refuses the Everyone id, and Audit builds a ConfigurableTeamAudit of the current
 * state.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Data.Model.User;
using Octopus.Data.Storage.User;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Users
{
    public sealed class ConfigurableTeam : Team
    {
        public IReadOnlySet<TeamMember> TeamMembers { get; private set; } = new HashSet<TeamMember>();

        /// <summary>
        /// Takes a raw string id and skips the Everyone id check done by the public TeamId
        /// constructor.
        /// </summary>
        private ConfigurableTeam(SpaceId? spaceId, string id, string name, string slug) : base(spaceId, id, name, slug)
        {
        }

        public ConfigurableTeam(SpaceId? spaceId, TeamId id, string name, string slug, string? description = null) : base(spaceId, id, name, slug, description)
        {
            // Keeps the Everyone id for EveryoneTeam when a team is created through this
            // constructor.
            if (id.Value == EveryoneTeamId)
            {
                throw new DomainException($"The \"Everyone\" team must be an {typeof(EveryoneTeam)}. It cannot be a {typeof(ConfigurableTeam)}.");
            }
        }

        public ConfigurableTeam(TeamExport input) : base(input)
        {
            TeamMembers = TeamMembersPropertyConverter.Import(input.MemberUserIds);
        }

        public void AddTeamMember([NotNull] UserId userId)
        {
            TeamMembers = new HashSet<TeamMember>(TeamMembers.Append(new TeamMember(userId)));
        }

        public void ChangeMembers(IReadOnlyCollection<UserId> newMemberIds)
        {
            // The check runs before assignment, so a rejected list leaves the current members
            // untouched.
            if (newMemberIds.Any(m => m == null))
            {
                throw new DomainException("One or more members of this team were null.");
            }

            TeamMembers = new HashSet<TeamMember>(newMemberIds.Select(u => new TeamMember(u)));
        }

        public void RemoveTeamMember(UserId userId)
        {
            // Keeps every member whose UserId differs, so removing someone who is not a member
            // leaves the same members.
            TeamMembers = new HashSet<TeamMember>(TeamMembers.Where(member => member.UserId != userId));
        }

        public override bool CanChangeMembers => true;

        public override bool ContainsMember(IUser user)
        {
            // The user must also implement IId<UserId>, otherwise the cast throws
            // InvalidCastException; the lookup then relies on TeamMember equality for the newly
            // built value.
            return TeamMembers.Contains(new TeamMember(((Octopus.Data.Model.IId<UserId>)user).Id));
        }

        public void AddExternalSecurityGroup(NamedReferenceItem externalSecurityGroup)
        {
            TeamExternalSecurityGroups = new HashSet<TeamExternalSecurityGroup>(TeamExternalSecurityGroups)
            {
                new TeamExternalSecurityGroup(externalSecurityGroup.Id, externalSecurityGroup.DisplayName, externalSecurityGroup.DisplayIdAndName)
            };
        }

        public void ChangeExternalSecurityGroups(IReadOnlyCollection<NamedReferenceItem> newExternalSecurityGroups)
        {
            // On the managers team the built-in group may not be dropped once present. The match
            // ignores case, so a new list holding it in other casing still passes, and a team that
            // lacked it accepts any list.
            if (Id == OctopusManagersTeamId)
            {
                var hasExistingBuiltInGroup = TeamExternalSecurityGroups.Any(g => string.Equals(g.GroupId, OctopusIdExternalGroupId, System.StringComparison.OrdinalIgnoreCase));
                var hasNewBuiltInGroup = newExternalSecurityGroups.Any(g => string.Equals(g.Id, OctopusIdExternalGroupId, System.StringComparison.OrdinalIgnoreCase));

                if (hasExistingBuiltInGroup && !hasNewBuiltInGroup)
                {
                    throw new DomainException("The octopusid-admin group cannot be removed from the Octopus Managers team.");
                }
            }

            if (newExternalSecurityGroups == null || newExternalSecurityGroups.Any(g => g == null))
            {
                throw new DomainException("ExternalSecurityGroups must not contain null elements.");
            }

            // Replaces the whole set, so groups missing from the new list are removed.
            TeamExternalSecurityGroups = new HashSet<TeamExternalSecurityGroup>(newExternalSecurityGroups.Select(g => new TeamExternalSecurityGroup(g.Id, g.DisplayName, g.DisplayIdAndName)));
        }

        public override TeamAudit Audit() => new ConfigurableTeamAudit(this);
    }
}
