// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;

namespace Octopus.Variables
{
    /// <summary>
    /// The kind of a variable's value, named by a string so that extensions can add their own kinds
    /// (an account or certificate type, for example). Two types are equal when their names are.
    /// </summary>
    [JsonConverter(typeof(VariableTypeJsonConverter))]
    [TypeConverter(typeof(VariableTypeTypeConverter))]
    public sealed class VariableType : IEquatable<VariableType>
    {
        public static readonly VariableType String = new("String");
        public static readonly VariableType Sensitive = new("Sensitive");
        public static readonly VariableType Certificate = new("Certificate");
        public static readonly VariableType WorkerPool = new("WorkerPool");
        public static readonly VariableType AmazonWebServicesAccount = new("AmazonWebServicesAccount");
        public static readonly VariableType GenericOidcAccount = new("GenericOidcAccount");

        public VariableType(string value)
        {
            Value = value ?? throw new ArgumentNullException(nameof(value));
        }

        public string Value { get; }

        public bool Equals(VariableType? other) => other is not null && string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object? obj) => obj is VariableType other && Equals(other);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Value);
        public static bool operator ==(VariableType? left, VariableType? right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(VariableType? left, VariableType? right) => !(left == right);
        public override string ToString() => Value;
    }

    class VariableTypeJsonConverter : JsonConverter<VariableType>
    {
        public override void WriteJson(JsonWriter writer, VariableType? value, JsonSerializer serializer)
        {
            if (value is null) writer.WriteNull();
            else writer.WriteValue(value.Value);
        }

        public override VariableType? ReadJson(JsonReader reader, Type objectType, VariableType? existingValue, bool hasExistingValue, JsonSerializer serializer)
            => reader.TokenType == JsonToken.Null ? null : new VariableType(Convert.ToString(reader.Value, CultureInfo.InvariantCulture)!);
    }

    class VariableTypeTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) => value is string s ? new VariableType(s) : base.ConvertFrom(context, culture, value);
        public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
            => destinationType == typeof(string) && value is VariableType t ? t.Value : base.ConvertTo(context, culture, value, destinationType);
    }
}
