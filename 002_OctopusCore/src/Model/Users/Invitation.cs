/*
 * Represents an invitation stored in the Invitation table: a unique code, an expiry, its space,
 * the teams to add the invitee to and, once set, the invited user. The public constructor
 * generates the code and the expiry, ChangeAddToTeamIds and SetInvitedUser update it afterwards,
 * and Audit builds an InvitationAudit. ValidateInviteCodeFormat checks the shape of a code
 * supplied from outside.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Shared.Util;

namespace Octopus.Core.Model.Users
{
    [CanBeInSystemPartition]
    [UniqueConstraint("InvitationCodeUnique", "An invitation with this code already exists.", nameof(InvitationCode))]
    [Table("Invitation")]
    [GenerateIAuditable]
    public partial class Invitation : IDocument<InvitationId>, INamed, ICanChangeSpace, IAuditable<InvitationAudit>
    {
        /// <summary>
        /// Invitation made at 10:00 UTC expires 48 hours later, again at 10:00 UTC.
        /// </summary>
        const int HoursUntilExpiry = 48;

        /// <summary>
        /// Code is the prefix IV- followed by a 30-character generated string, the shape
        /// ValidateInviteCodeFormat accepts.
        /// </summary>
        public Invitation(InvitationId id, SpaceId spaceId) : this(id, spaceId, $"IV-{RandomStringGenerator.Generate(30)}", DateTimeOffset.UtcNow.AddHours(HoursUntilExpiry))
        {
        }

        protected Invitation(InvitationId id, SpaceId spaceId, string invitationCode, DateTimeOffset expires)
        {
            Id = id;
            SpaceId = spaceId;
            InvitationCode = invitationCode;
            Expires = expires;
        }

        public InvitationId Id { get; private set; }
        public string InvitationCode { get; private set; }

        [AuditableProperty(AuditPropertyName = "AddToTeamIds", ConverterType = typeof(InvitationAuditConverter))]
        public IReadOnlySet<InvitationTeam> AddToTeams { get; private set; } = new HashSet<InvitationTeam>();
        /// <summary>
        /// Replaces the whole team list; each entry carries this invitation's Id, which forms half
        /// of the InvitationAddTeam key.
        /// </summary>
        public void ChangeAddToTeamIds(IEnumerable<TeamId> teamIds)
        {
            AddToTeams = teamIds
                .Select(teamId => new InvitationTeam(Id, teamId))
                .ToHashSet();
        }

        public DateTimeOffset Expires { get; private set; }
        public UserId InvitedUserId { get; private set; } = null!;
        public string Name => "Invitation";
        public SpaceId SpaceId { get; private set; }

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        public void SetInvitedUser(User user)
        {
            // InvitedUserId starts as null, so only the first call succeeds and any later call
            // throws, even with the same user.
            if (InvitedUserId != null)
            {
                throw new DomainException("An invited user has already been set");
            }

            InvitedUserId = user.Id;
        }

        /// <summary>
        /// Strictly later than Expires, so at exactly the expiry instant the invitation is not yet
        /// expired.
        /// </summary>
        public bool HasExpired(DateTimeOffset now) => now > Expires;

        /// <summary>
        /// Prepends invite- to the code, so IV-x becomes invite-IV-x.
        /// </summary>
        public static string FormatId(string inviteCode) => "invite-" + inviteCode;

        /// <summary>
        /// Stops at the first failed check, in the order blank, length, prefix, and returns its
        /// message.
        /// </summary>
        public static bool ValidateInviteCodeFormat(string inviteCode, [NotNullWhen(false)] out string? error)
        {
            if (string.IsNullOrWhiteSpace(inviteCode))
            {
                error = "No invitation code was provided.";
                return false;
            }
            // We can't simply search by the id since we may be missing invite- which is persisted to the database.
            // So we can only really check the length of the code and the prefix as metadata checks so that the API
            // doesn't error out with a 500 if something is provided that doesn't match.
            if (inviteCode.Length != 33) // IV- + 30 characters
            {
                error = "The invitation code should be 33 characters long.";
                return false;
            }

            if (!inviteCode.StartsWith("IV-"))
            {
                error = "The invitation code should start with 'IV-'.";
                return false;
            }

            error = null;
            return true;
        }

        public InvitationAudit Audit() => new InvitationAudit(this);
    }
}
