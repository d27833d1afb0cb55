// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Security.Cryptography;

namespace Octopus.Shared.Util;

/// <summary>
/// Random letters and digits, for tokens, suffixes and throw-away passwords.
/// </summary>
public static class RandomStringGenerator
{
    const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    public static string Generate(int length) => RandomNumberGenerator.GetString(Characters, length);
}
