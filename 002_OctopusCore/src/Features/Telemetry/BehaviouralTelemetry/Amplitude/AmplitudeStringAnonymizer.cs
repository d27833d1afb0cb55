/*
 * Hashes a string with SHA-1 over its UTF-8 bytes. The result is always 40 lowercase hexadecimal
 * characters, whatever the length of the input.
 */
using System.Security.Cryptography;
using System.Text;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;

public class AmplitudeStringAnonymizer : IStringAnonymizer
{
    public string Anonymize(string input)
    {
        byte[] hashBytes;
        using (var sha1 = SHA1.Create())
        {
            hashBytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(input));
        }
        return Convert.ToHexString(hashBytes).ToLower();
    }
}
