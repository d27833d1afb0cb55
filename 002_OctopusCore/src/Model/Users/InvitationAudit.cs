/*
 * Flattens an Invitation into a read-only audit record, copying each scalar field and turning the
 * AddToTeams set into a plain list of team ids through InvitationAuditConverter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Serialization.AuditModel;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Users
{
    public class InvitationAudit
    {
        public InvitationId Id { get; }
        public string InvitationCode { get; }
        public List<TeamId>? AddToTeamIds { get; }
        public DateTimeOffset Expires { get; }
        public UserId? InvitedUserId { get; }
        public string? Name { get; }
        public SpaceId SpaceId { get; }

        public InvitationAudit(Invitation input)
        {
            Id = input.Id;
            InvitationCode = input.InvitationCode;
            AddToTeamIds = InvitationAuditConverter.Audit(input.AddToTeams);
            Expires = input.Expires;
            // Null until SetInvitedUser has been called on the invitation.
            InvitedUserId = input.InvitedUserId;
            Name = input.Name;
            SpaceId = input.SpaceId;
        }
    }

    public class InvitationAuditConverter :
        IAuditablePropertyConverter<IReadOnlySet<InvitationTeam>, List<TeamId>>
    {
        public static List<TeamId> Audit(IReadOnlySet<InvitationTeam> input)
        {
            // Keeps only the TeamId of each entry and drops the repeated invitation id; list order
            // follows the set's enumeration.
            return input.Select(it => it.TeamId).ToList();
        }
    }
}
