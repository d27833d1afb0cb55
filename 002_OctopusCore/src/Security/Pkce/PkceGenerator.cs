/*
 * Builds a PKCE pair: 32 random bytes are base64url-encoded to form the verifier. The verifier's
 * ASCII bytes are then hashed with SHA-256 and encoded the same way to form the challenge, which
 * is tagged S256.
 */
using System.Security.Cryptography;
using System.Text;
using Octopus.Core.Security.Pkce.Interfaces;

namespace Octopus.Core.Security.Pkce;

public class PkceGenerator : IPkceGenerator
{
    public PkcePair CreatePkcePair()
    {
        var codeVerifier = CreateCodeVerifier();
        var codeChallenge = CreateCodeChallenge(codeVerifier);

        return new(codeVerifier, codeChallenge, CodeChallengeMethod: "S256");
    }

    static string CreateCodeVerifier()
    {
        // 32 bytes encode to 44 base64 characters ending in one '=', which is trimmed, leaving 43.
        // The 32-byte SHA-256 hash also ends up as 43 characters.
        var bytes = new byte[32];

        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(bytes);

        return Base64UrlEncode(bytes);
    }

    static string CreateCodeChallenge(string codeVerifier)
    {
        var bytes = Encoding.ASCII.GetBytes(codeVerifier);
        var hash = SHA256.HashData(bytes);

        return Base64UrlEncode(hash);
    }

    /// <summary>
    /// Base64url form: '+' becomes '-', '/' becomes '_', and padding is dropped, so the text can go
    /// into URLs without escaping.
    /// </summary>
    static string Base64UrlEncode(byte[] data) =>
        Convert
            .ToBase64String(data)
            .Replace("+", "-")
            .Replace("/", "_")
            .TrimEnd('=');
}
