/*
 * Models the built-in team that holds every user: the name-based constructor gives it no space and
 * the Everyone id, it reports that its members cannot be changed, and it answers true to any
 * membership check without looking at the user.
 */
using Octopus.Core.Model.Users;
using Octopus.Data.Model.User;
using Octopus.Data.Storage.User;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;
using JetBrains.Annotations;

namespace Octopus.Core.Model.Users
{
    public sealed class EveryoneTeam : Team
    {
        private EveryoneTeam(SpaceId? spaceId, string id, string name, string slug) : base(spaceId, id, name, slug)
        {
        }

        public EveryoneTeam(string name, string slug, string? description = null) : base(null, EveryoneTeamId.ToTeamId(), name, slug, description)
        {
        }

        public EveryoneTeam(TeamExport input) : base(input)
        {
        }

        public override bool CanChangeMembers => false;

        public override bool ContainsMember(IUser user)
        {
            return true;
        }

        public override TeamAudit Audit() => new EveryoneTeamAudit(this);
    }
}
