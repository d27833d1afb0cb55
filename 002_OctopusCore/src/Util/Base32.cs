using System;
using System.Text;

namespace Octopus.Core.Util;

/// <summary>
/// Base32 text (RFC 4648: the letters A-Z and digits 2-7, padded with '=' to a multiple of eight
/// characters), safe in file names and case-insensitive file systems. 20 bytes give 32 characters
/// with no padding.
/// </summary>
public static class Base32
{
    const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Encode(byte[] data)
    {
        var output = new StringBuilder((data.Length + 4) / 5 * 8);
        var buffer = 0;
        var bitsInBuffer = 0;
        foreach (var b in data)
        {
            buffer = ((buffer << 8) | b) & 0xFFFF; // at most 12 bits are ever pending
            bitsInBuffer += 8;
            while (bitsInBuffer >= 5)
            {
                output.Append(Alphabet[(buffer >> (bitsInBuffer - 5)) & 31]);
                bitsInBuffer -= 5;
            }
        }

        if (bitsInBuffer > 0)
            output.Append(Alphabet[(buffer << (5 - bitsInBuffer)) & 31]);

        while (output.Length % 8 != 0)
            output.Append('=');

        return output.ToString();
    }
}
