/*
 * Holds a record pairing a user id with its hashed id and email domain. FromUser derives the
 * record from a user, and IsValidForUser checks whether the record belongs to a given id.
 */
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;

public record AmplitudeUserInfo(UserId UserId, string HashedUserId, string? UserEmailDomain)
{
    public const string UserEmailDomainPropertyName = "User Email Domain";

    public bool IsValidForUser(string userId)
    {
        // The check is an exact, case-sensitive string comparison against the wrapped id's Value.
        return UserId.Value == userId;
    }

    public static AmplitudeUserInfo FromUser(IUser user, IEndUserIdGenerator endUserIdGenerator)
    {
        var hashedUserId = endUserIdGenerator.GenerateHashedId(user);

        // The domain is null when EmailAddress is null, and also whenever GetDomainFromEmail finds
        // no usable domain.
        return new AmplitudeUserInfo(((Octopus.Data.Model.IId<UserId>)user).Id, hashedUserId, user.EmailAddress?.GetDomainFromEmail());
    }
}
