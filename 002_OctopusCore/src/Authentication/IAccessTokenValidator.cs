/*
 * Validates an access token string, resolving its user through a caller-supplied function that
 * maps a Guid to a user.
 */
using Octopus.Data.Model.User;

namespace Octopus.Core.Authentication;

public interface IAccessTokenValidator
{
    Task<AccessTokenValidationResult> ValidateAccessToken(string token, Func<Guid, CancellationToken, Task<IUser>> getUserFromIdentificationToken, CancellationToken cancellationToken);
}
