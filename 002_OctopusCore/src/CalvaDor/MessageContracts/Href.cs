using System;

namespace CalvaDor.MessageContracts;

/// <summary>
/// A link to an API resource, as a URL or a URL template. A string converts to and from it.
/// </summary>
public sealed class Href : IEquatable<Href>
{
    readonly string value;

    public Href(string value)
    {
        this.value = value ?? throw new ArgumentNullException(nameof(value));
    }

    public static implicit operator Href(string value) => new(value);

    public static implicit operator string(Href href) => href.value;

    public bool Equals(Href? other) => other is not null && string.Equals(value, other.value, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is Href other && Equals(other);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(value);

    public override string ToString() => value;
}
