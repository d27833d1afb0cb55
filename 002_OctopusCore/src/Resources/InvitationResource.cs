/*
 * Invitation carrying a code, an expiry time and the teams that a redeemed invitation adds the
 * user to.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Resources;

[MessageContract]
public class InvitationResource : Resource<InvitationId>, IHaveSpaceResource
{
    [Required]
    public ReferenceCollection AddToTeamIds { get; set; } = default!;

    [Required]
    public string InvitationCode { get; set; } = default!;

    [Required]
    public DateTimeOffset Expires { get; set; }

    /// <summary>
    /// Optional, and the only member here left nullable.
    /// </summary>
    [Optional]
    public SpaceId? SpaceId { get; set; }
}
