/*
 * Identifies a team member only by user id, with record value equality.
 */
using Octopus.Core.Model.Users.Events;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Users;

public record TeamMember(UserId UserId);
