// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Security.Cryptography;
using System.Text;

namespace Octopus.Shared.Util;

/// <summary>
/// Hex digests: SHA1 for package files and text (the package feeds log the hash as SHA1), SHA256
/// where asked for by name.
/// </summary>
public static class HashCalculator
{
    public static string Hash(Stream stream) => Convert.ToHexStringLower(SHA1.HashData(stream));

    public static string Hash(string value) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(value)));

    public static string Sha256(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
