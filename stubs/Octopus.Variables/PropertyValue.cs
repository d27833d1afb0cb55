// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Variables
{
    /// <summary>
    /// Immutable text with a sensitivity flag. Equality and hashing take both into account; null
    /// text is kept as an empty string.
    /// </summary>
    public class PropertyValue : IEquatable<PropertyValue>
    {
        public PropertyValue(string? value, bool isSensitive = false)
        {
            Value = value ?? string.Empty;
            IsSensitive = isSensitive;
        }

        public string Value { get; }
        public bool IsSensitive { get; }
        public bool HasValue => !string.IsNullOrEmpty(Value);

        public bool Equals(PropertyValue? other)
            => other is not null && (ReferenceEquals(this, other) || (string.Equals(Value, other.Value) && IsSensitive == other.IsSensitive));

        public override bool Equals(object? obj) => obj is not null && obj.GetType() == GetType() && Equals((PropertyValue)obj);
        public override int GetHashCode() => (Value.GetHashCode() * 397) ^ IsSensitive.GetHashCode();
        public static bool operator ==(PropertyValue? left, PropertyValue? right) => Equals(left, right);
        public static bool operator !=(PropertyValue? left, PropertyValue? right) => !Equals(left, right);

        public static explicit operator string?(PropertyValue? v) => v?.Value;
        public static implicit operator PropertyValue(string v) => new(v);

        public override string ToString() => Value;
        public PropertyValue Clone() => new(Value, IsSensitive);
        public PropertyValue DeepClone() => Clone();
    }
}
