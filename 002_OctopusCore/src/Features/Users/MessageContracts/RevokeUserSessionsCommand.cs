/*
 * Defines a system-scoped command naming, by required UserId, the user whose sessions are revoked,
 * and an empty reply with a public constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.MessageContracts;

[MessageContract]
public class RevokeUserSessionsCommand: ICommand<RevokeUserSessionsCommand, RevokeUserSessionsResponse>, ISystemScoped
{
    protected RevokeUserSessionsCommand() { }

    public RevokeUserSessionsCommand(UserId userId)
    {
        UserId = userId;
    }

    [Required]
    public UserId UserId { get; set; }
}

[MessageContract]
public class RevokeUserSessionsResponse
{
    public RevokeUserSessionsResponse() { }
}
