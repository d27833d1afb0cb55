using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.TinyTypes;

namespace CalvaDor.Extensibility.JsonConverters;

/// <summary>
/// Reads a polymorphic object whose concrete class is named by a string property of its JSON.
/// </summary>
public abstract class InheritedClassConverter<TBaseResource> : InheritedClassConverter<TBaseResource, string>
{
}

/// <summary>
/// Reads a polymorphic object as the class that <see cref="DerivedTypeMappings"/> gives for the value
/// of its <see cref="TypeDesignatingPropertyName"/> property; a missing value, or one not mapped, is
/// read as <see cref="DefaultType"/> when there is one. Writing is left to the serializer.
/// </summary>
public abstract class InheritedClassConverter<TBaseResource, TEnumType> : JsonConverter
{
    // Set while the concrete class is read by the serializer itself, so that reading does not come
    // back into this converter for the same object.
    [ThreadStatic] static bool readingConcreteType;

    protected abstract IDictionary<TEnumType, Type> DerivedTypeMappings { get; }

    protected abstract string TypeDesignatingPropertyName { get; }

    protected virtual Type? DefaultType => null;

    public override bool CanWrite => false;

    public override bool CanRead
    {
        get
        {
            if (!readingConcreteType) return true;
            readingConcreteType = false;
            return false;
        }
    }

    public override bool CanConvert(Type objectType) => typeof(TBaseResource).IsAssignableFrom(objectType);

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        => throw new NotSupportedException($"{GetType().Name} only reads; the serializer writes {typeof(TBaseResource).Name} itself.");

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return null;

        var jObject = JObject.Load(reader);
        var designator = jObject.GetValue(TypeDesignatingPropertyName, StringComparison.OrdinalIgnoreCase);
        var derivedType = designator is null || designator.Type == JTokenType.Null ? null : designator.ToString();

        var concreteType = string.IsNullOrEmpty(derivedType)
            ? DefaultType ?? throw new JsonSerializationException($"Unable to determine the type of {typeof(TBaseResource).Name}: the property '{TypeDesignatingPropertyName}' is missing.")
            : GetTypeInfoFromDerivedType(derivedType).AsType();

        readingConcreteType = true;
        try
        {
            using var concreteReader = jObject.CreateReader();
            return serializer.Deserialize(concreteReader, concreteType);
        }
        finally
        {
            readingConcreteType = false;
        }
    }

    /// <summary>
    /// The class for a designating value: the mapped one, else <see cref="DefaultType"/>.
    /// </summary>
    protected virtual TypeInfo GetTypeInfoFromDerivedType(string derivedType)
    {
        if (TryConvertKey(derivedType, out var key) && DerivedTypeMappings.TryGetValue(key, out var type))
            return type.GetTypeInfo();

        return DefaultType?.GetTypeInfo()
               ?? throw new JsonSerializationException($"The value '{derivedType}' of '{TypeDesignatingPropertyName}' names no known type of {typeof(TBaseResource).Name}.");
    }

    static bool TryConvertKey(string value, out TEnumType key)
    {
        var keyType = Nullable.GetUnderlyingType(typeof(TEnumType)) ?? typeof(TEnumType);
        object? converted;
        if (keyType == typeof(string))
            converted = value;
        else if (keyType.IsEnum)
            converted = Enum.TryParse(keyType, value, true, out var parsed) ? parsed : null;
        else if (typeof(TinyType<string>).IsAssignableFrom(keyType))
            converted = TinyType<string>.Create(keyType, value);
        else
            converted = Convert.ChangeType(value, keyType);

        key = (TEnumType)converted!;
        return converted is not null;
    }
}
