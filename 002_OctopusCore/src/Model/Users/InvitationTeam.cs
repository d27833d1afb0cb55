/*
 * Join row linking one invitation to one team, stored in InvitationAddTeam with the two ids
 * together as its composite key.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Users
{
    [Table("InvitationAddTeam")]
    [PrimaryKey(nameof(InvitationId), nameof(TeamId))]
    public record InvitationTeam(InvitationId InvitationId, TeamId TeamId);
}
