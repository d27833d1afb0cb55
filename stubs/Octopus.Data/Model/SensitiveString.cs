// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Data.Model;

/// <summary>
/// A secret (a password, a key) held as a string. It is stored encrypted and never shown: its
/// ToString gives a mask, and only <see cref="Value"/> gives the secret itself.
/// </summary>
public sealed class SensitiveString : IEquatable<SensitiveString>
{
    public SensitiveString(string value)
    {
        Value = value;
    }

    public string Value { get; }

    public bool Equals(SensitiveString? other) => other is not null && string.Equals(Value, other.Value, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is SensitiveString other && Equals(other);

    public override int GetHashCode() => Value is null ? 0 : StringComparer.Ordinal.GetHashCode(Value);

    public static bool operator ==(SensitiveString? left, SensitiveString? right) => left is null ? right is null : left.Equals(right);

    public static bool operator !=(SensitiveString? left, SensitiveString? right) => !(left == right);

    public override string ToString() => "********";
}

public static class SensitiveStringExtensionMethods
{
    /// <summary>Wraps a string as a secret; null stays null.</summary>
    public static SensitiveString ToSensitiveString(this string? value) => value is null ? null! : new SensitiveString(value);
}
