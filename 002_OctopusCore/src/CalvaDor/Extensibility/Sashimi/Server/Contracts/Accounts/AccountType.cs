using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;
using Octopus.TinyTypes;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

/// <summary>
/// The kind of an account, named by the id that is stored with the account's details. Extensions
/// add their own kinds, so this is a name rather than a closed list. Two kinds are the same when
/// their ids are, in any case.
/// </summary>
[JsonConverter(typeof(AccountTypeJsonConverter))]
[TypeConverter(typeof(AccountTypeTypeConverter))]
public sealed class AccountType : CaseInsensitiveStringTinyType, IEquatable<AccountType>
{
    /// <summary>
    /// No account at all.
    /// </summary>
    public static readonly AccountType None = new("None");

    public AccountType(string value) : base(value)
    {
    }

    public bool Equals(AccountType? other) => other is not null && string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object? obj) => obj is AccountType other && Equals(other);

    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Value);

    public static bool operator ==(AccountType? left, AccountType? right) => left is null ? right is null : left.Equals(right);

    public static bool operator !=(AccountType? left, AccountType? right) => !(left == right);

    public override string ToString() => Value;

    sealed class AccountTypeJsonConverter : JsonConverter<AccountType>
    {
        public override void WriteJson(JsonWriter writer, AccountType? value, JsonSerializer serializer)
        {
            if (value is null)
                writer.WriteNull();
            else
                writer.WriteValue(value.Value);
        }

        public override AccountType? ReadJson(JsonReader reader, Type objectType, AccountType? existingValue, bool hasExistingValue, JsonSerializer serializer)
            => reader.TokenType == JsonToken.Null ? null : new AccountType(Convert.ToString(reader.Value, CultureInfo.InvariantCulture)!);
    }

    sealed class AccountTypeTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) => value is string s ? new AccountType(s) : base.ConvertFrom(context, culture, value);

        public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
            => destinationType == typeof(string) && value is AccountType t ? t.Value : base.ConvertTo(context, culture, value, destinationType);
    }
}
