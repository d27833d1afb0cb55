namespace Octopus.Core.Authentication;

/// <summary>
/// Settings used to issue and validate the server's own access tokens.
/// </summary>
public interface IAccessTokenConfiguration
{
    /// <summary>
    /// Used for the `iss` (ISSUER) claim of the token
    /// See: https://openid.net/specs/openid-connect-core-1_0.html#IDToken and https://tools.ietf.org/html/draft-ietf-oauth-json-web-token-32#section-4.1
    /// </summary>
    string Issuer { get; }

    /// <summary>
    /// Used for the `aud` (AUDIENCE) claim of the token.
    /// See: https://openid.net/specs/openid-connect-core-1_0.html#IDToken and https://tools.ietf.org/html/draft-ietf-oauth-json-web-token-32#section-4.1
    /// </summary>
    string Audience { get; }

    /// <summary>
    /// The default duration of access tokens created.
    /// </summary>
    TimeSpan ExpiryTime { get; }

    /// <summary>
    /// Used to create the Signing Certificates under the key `octopus:accesstokencertificates`.
    /// See: https://www.iana.org/assignments/jose/jose.xhtml#web-signature-encryption-algorithms
    /// </summary>
    string SigningAlgorithm { get; }

    /// <summary>
    /// The maximum amount of clock skew considered when validating an Access Token
    /// </summary>
    TimeSpan MaximumClockSkew { get; }

}
