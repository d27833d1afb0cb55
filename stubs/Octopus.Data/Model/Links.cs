// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Data.Model;

/// <summary>A link (an API path or URL) in a resource's link collection.</summary>
public sealed class Href : IEquatable<Href>
{
    public Href(string value)
    {
        Value = value ?? throw new ArgumentNullException(nameof(value));
    }

    public string Value { get; }

    public static implicit operator Href?(string? value) => value is null ? null : new Href(value);

    public static implicit operator string?(Href? href) => href?.Value;

    public bool Equals(Href? other) => other is not null && string.Equals(Value, other.Value, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is Href other && Equals(other);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    public override string ToString() => Value;
}

/// <summary>
/// A resource's links by name ("Self", "Logo", ...); names compare without regard to case, and
/// <see cref="Add"/> returns the collection so that links can be chained.
/// </summary>
public class LinkCollection : Dictionary<string, Href>
{
    public LinkCollection() : base(StringComparer.OrdinalIgnoreCase)
    {
    }

    /// <summary>A collection holding only the link to the resource itself.</summary>
    public static LinkCollection Self(Href href) => new LinkCollection().Add("Self", href);

    /// <summary>Adds a link, replacing one of the same name.</summary>
    public new LinkCollection Add(string name, Href href)
    {
        this[name] = href;
        return this;
    }
}
