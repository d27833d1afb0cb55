/*
 * Carries an authorization code to exchange for an app token, plus an optional code verifier that
 * defaults to null.
 */
namespace Octopus.Core.Features.GitHub.AppClientContracts
{
    public class GetAppTokenForCodeRequest
    {
        public GetAppTokenForCodeRequest(string code, string? codeVerifier = null)
        {
            Code = code;
            CodeVerifier = codeVerifier;
        }
        
        public string Code { get; }
        public string? CodeVerifier { get; }
    }
}
