/*
 * Wraps the outcome of access token validation, holding the resolved user and the parsed
 * JsonWebToken on success.
 */
using Microsoft.IdentityModel.JsonWebTokens;
using Octopus.Data;
using Octopus.Data.Model.User;

namespace Octopus.Core.Authentication;

public class AccessTokenValidationResult : SuccessOrFailureResult<IUser>
{
    public JsonWebToken JsonWebToken { get; }

    AccessTokenValidationResult(IResult<IUser> result, JsonWebToken? jsonWebToken = null)
        : base(result)
    {
        // Failed passes no token, so JsonWebToken is null despite its non-nullable type; read it
        // only after a success.
        JsonWebToken = jsonWebToken!;
    }

    public static AccessTokenValidationResult Success(IUser user, JsonWebToken authToken)
    {
        return new AccessTokenValidationResult(Result<IUser>.Success(user), authToken);
    }

    public static AccessTokenValidationResult Failed(params string[] errors)
    {
        return new AccessTokenValidationResult(Result<IUser>.Failed(errors), null);
    }
}
