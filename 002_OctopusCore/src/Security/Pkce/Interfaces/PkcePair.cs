/*
 * Holds a PKCE verifier, the challenge derived from it, and the name of the method used to derive
 * it.
 */
namespace Octopus.Core.Security.Pkce.Interfaces;

public record PkcePair(string CodeVerifier, string CodeChallenge, string CodeChallengeMethod);
