using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Octopus.Core.Features.Kubernetes.Patching.JsonPatch;

/// <summary>
/// Represents a pointer to a specific location in a JSON document, as defined by RFC 6901.
/// </summary>
[JsonConverter(typeof(JsonPointerConverter))]
public readonly partial struct JsonPointer : IEquatable<JsonPointer>
{
    /// <summary>
    /// Initializes a new instance of the JsonPointer struct from an array of tokens.
    /// </summary>
    /// <param name="tokens">An array of tokens representing the path in the JSON document.</param>
    /// <exception cref="ArgumentNullException">Thrown when the tokens array is null.</exception>
    public JsonPointer(string[] tokens)
    {
        // Rejecting null here means a constructed pointer always has a Tokens array; zero tokens
        // is the valid whole-document pointer.
        Tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
    }

    /// <summary>
    /// Gets the array of tokens that make up this pointer.
    /// </summary>
    public string[] Tokens { get; }

    /// <summary>
    /// Determines whether the specified JsonPointer is equal to the current JsonPointer.
    /// </summary>
    /// <param name="other">The JsonPointer to compare with the current JsonPointer.</param>
    /// <returns>True if the specified JsonPointer is equal to the current JsonPointer; otherwise, false.</returns>
    public bool Equals(JsonPointer other) => Tokens.SequenceEqual(other.Tokens);

    /// <summary>
    /// Determines whether the specified object is equal to the current JsonPointer.
    /// </summary>
    /// <param name="obj">The object to compare with the current JsonPointer.</param>
    /// <returns>True if the specified object is a JsonPointer equal to the current JsonPointer; otherwise, false.</returns>
    public override bool Equals(object? obj) => obj is JsonPointer pointer && Equals(pointer);

    /// <summary>
    /// Returns the hash code for this JsonPointer.
    /// </summary>
    /// <returns>A hash code for the current JsonPointer.</returns>
    public override int GetHashCode()
    {
        // Tokens are hashed in order, matching the ordered SequenceEqual in Equals, so equal
        // pointers get equal hash codes.
        var hash = new HashCode();
        foreach (var token in Tokens)
        {
            hash.Add(token);
        }

        return hash.ToHashCode();
    }

    /// <summary>
    /// Determines whether two specified JsonPointer objects have the same value.
    /// </summary>
    /// <param name="left">The first JsonPointer to compare.</param>
    /// <param name="right">The second JsonPointer to compare.</param>
    /// <returns>True if the value of left is the same as the value of right; otherwise, false.</returns>
    public static bool operator ==(JsonPointer left, JsonPointer right) => left.Equals(right);

    /// <summary>
    /// Determines whether two specified JsonPointer objects have different values.
    /// </summary>
    /// <param name="left">The first JsonPointer to compare.</param>
    /// <param name="right">The second JsonPointer to compare.</param>
    /// <returns>True if the value of left is different from the value of right; otherwise, false.</returns>
    public static bool operator !=(JsonPointer left, JsonPointer right) => !(left == right);

    /// <summary>
    /// Gets a value indicating whether this JsonPointer is empty (refers to the whole document).
    /// </summary>
    public bool IsEmpty => Tokens.Length == 0;

    private static string[] ParseTokens(string s)
    {
        // The empty string is the whole document. "/" is different: it parses to one empty-string
        // token.
        if (s == "")
        {
            return [];
        }

        if (!s.StartsWith('/'))
        {
            throw new JsonException($"Invalid JSON Pointer: must start with '/' but was '{s}'");
        }

        // Drops the leading '/' and splits the rest. For example, "/a~1b/c" gives ["a/b", "c"].
        var tokens = s[1..].Split('/');
        for (var i = 0; i < tokens.Length; ++i)
        {
            tokens[i] = Unescape(tokens[i]);
        }

        return tokens;
    }

    /// <summary>
    /// Returns a string representation of the JSON pointer.
    /// </summary>
    /// <returns>A string representation of the JSON pointer.</returns>
    public override string ToString() => IsEmpty ? "" : "/" + string.Join('/', Tokens.Select(Escape));

    /// <summary>
    /// '~' must be escaped before '/'. Otherwise the "~1" made from a '/' would become "~01". For
    /// example, "a/b" gives "a~1b" and "~1" gives "~01".
    /// </summary>
    private static string Escape(string token) => token.Replace("~", "~0").Replace("/", "~1");

    /// <summary>
    /// "~1" must be undone before "~0". Otherwise "~01" would turn into "/" instead of the literal
    /// "~1".
    /// </summary>
    private static string Unescape(string token) => token.Replace("~1", "/").Replace("~0", "~");
}
