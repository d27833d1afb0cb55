// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Util;

public static class Utf8NoBomEncodingExtensions
{
    /// <summary>The text as UTF-8 bytes with no byte-order mark in front.</summary>
    public static byte[] EncodeInUtf8NoBom(this string text)
        => new System.Text.UTF8Encoding(false).GetBytes(text);
}
