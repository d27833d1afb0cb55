/*
 * Exposes the issuer, audience, lifetime and signing algorithm, together with string arrays of the
 * scopes, claims, subject types and response types that are supported.
 */
namespace Octopus.Core.Authentication;

public interface IOidcTokenConfiguration
{
    string[] SupportedScopes { get; }
    string Audience { get; }
    string Issuer { get; }
    TimeSpan ExpiryTime { get; }
    string SigningAlgorithm { get; }
    string[] SupportedClaims { get; }
    string[] SupportedSubjectTypes { get; }
    string[] SupportedResponseTypes { get; }
}
