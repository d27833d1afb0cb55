// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Security.Cryptography;

namespace Octopus.Shared.Util;

/// <summary>Random passwords for the local accounts the program creates, from the system's secure random source.</summary>
public static class PasswordGenerator
{
    const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    const string Lower = "abcdefghijklmnopqrstuvwxyz";
    const string Digits = "0123456789";
    // No quotes, spaces or backslashes: the password is passed on command lines in quotes.
    const string Symbols = "!#$%&()*+,-./:;<=>?@[]^_{|}~";

    /// <summary>
    /// A password of <paramref name="length"/> characters, <paramref name="numberOfNonAlphanumericCharacters"/>
    /// of them symbols; the rest hold at least one capital, one small letter and one digit when there is room.
    /// </summary>
    public static string Generate(int length, int numberOfNonAlphanumericCharacters)
    {
        if (length < 1) throw new ArgumentOutOfRangeException(nameof(length), "A password needs at least one character.");
        if (numberOfNonAlphanumericCharacters < 0 || numberOfNonAlphanumericCharacters > length)
            throw new ArgumentOutOfRangeException(nameof(numberOfNonAlphanumericCharacters), "The number of symbols must be between zero and the length.");

        var characters = new List<char>(length);
        for (var i = 0; i < numberOfNonAlphanumericCharacters; i++)
            characters.Add(Pick(Symbols));

        var alphanumeric = length - numberOfNonAlphanumericCharacters;
        foreach (var required in new[] { Upper, Lower, Digits }.Take(alphanumeric))
            characters.Add(Pick(required));
        while (characters.Count < length)
            characters.Add(Pick(Upper + Lower + Digits));

        // The fixed order above (symbols first) is shuffled away.
        var shuffled = characters.ToArray();
        RandomNumberGenerator.Shuffle(shuffled.AsSpan());
        return new string(shuffled);
    }

    static char Pick(string from) => from[RandomNumberGenerator.GetInt32(from.Length)];
}
