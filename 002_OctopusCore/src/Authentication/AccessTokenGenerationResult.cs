/*
 * Wraps a success-or-failure outcome for token generation. The constructor is private, so
 * instances come only from Success, which carries the token, or from Failed, which carries error
 * messages.
 */
using Octopus.Data;

namespace Octopus.Core.Authentication;

public class AccessTokenGenerationResult : SuccessOrFailureResult<AccessToken>
{
    AccessTokenGenerationResult(IResult<AccessToken> result)
        : base(result)
    {
    }

    public static AccessTokenGenerationResult Success(AccessToken value)
    {
        return new AccessTokenGenerationResult(Result<AccessToken>.Success(value));
    }

    public static AccessTokenGenerationResult Failed(params string[] errors)
    {
        return new AccessTokenGenerationResult(Result<AccessToken>.Failed(errors));
    }
}
