/*
 * Issues access tokens for a user; one overload also takes an optional expiry, and the other takes
 * none.
 */
using Octopus.Data.Model.User;

namespace Octopus.Core.Authentication;

public interface IAccessTokenGenerator
{
    Task<AccessTokenGenerationResult> GenerateAccessToken(IUser user, CancellationToken cancellationToken);

    Task<AccessTokenGenerationResult> GenerateAccessToken(IUser user, DateTimeOffset? expiry, CancellationToken cancellationToken);
}
