// Stand-in for the Nevermore library (outside code that no registry here serves): written from this program's calls.
using System.Reflection;
using Nevermore.Mapping;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nevermore.Serialization
{
    /// <summary>
    /// Reads and writes a base type whose concrete class is named by one of its properties
    /// (TypeDesignatingPropertyName), through the DerivedTypeMappings table. Properties that a
    /// document map keeps in columns are left out of the JSON.
    /// </summary>
    public abstract class InheritedClassConverter<TDocument> : JsonConverter
    {
        readonly RelationalMappings relationalMappings;

        protected InheritedClassConverter(RelationalMappings relationalMappings = null)
        {
            this.relationalMappings = relationalMappings;
        }

        protected abstract IDictionary<string, Type> DerivedTypeMappings { get; }
        protected abstract string TypeDesignatingPropertyName { get; }

        public override bool CanConvert(Type objectType) => typeof(TDocument).IsAssignableFrom(objectType);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteStartObject();
            foreach (var property in StoredProperties(value.GetType()).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                writer.WritePropertyName(property.Name);
                serializer.Serialize(writer, GetPropertyValue(property, value));
            }

            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            var json = JObject.Load(reader);
            var designator = json.Properties().FirstOrDefault(p => p.Name.Equals(TypeDesignatingPropertyName, StringComparison.OrdinalIgnoreCase))?.Value;
            var typeName = designator?.Type == JTokenType.Null ? null : designator?.ToString();
            if (typeName == null || !DerivedTypeMappings.TryGetValue(typeName, out var type))
                throw new JsonSerializationException($"Unable to determine the type of {typeof(TDocument).Name} from the '{TypeDesignatingPropertyName}' value '{typeName}'.");

            var instance = existingValue != null && type.IsInstanceOfType(existingValue)
                ? existingValue
                : Activator.CreateInstance(type, true);
            foreach (var property in StoredProperties(type))
            {
                var token = json.Properties().FirstOrDefault(p => p.Name.Equals(property.Name, StringComparison.OrdinalIgnoreCase))?.Value;
                if (token == null || property.GetIndexParameters().Length > 0) continue;
                if (!property.CanWrite && property.GetSetMethod(true) == null) continue;
                SetPropertyValue(property, instance, token.ToObject(property.PropertyType, serializer));
            }

            return instance;
        }

        IEnumerable<PropertyInfo> StoredProperties(Type type)
        {
            var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => !p.IsDefined(typeof(JsonIgnoreAttribute), true));
            if (relationalMappings != null && relationalMappings.TryGet(type, out var map) && !map.IsProjection)
            {
                var columns = new HashSet<string>(map.IndexedColumns.Select(c => c.Property?.Name).Where(n => n != null));
                properties = properties.Where(p => !columns.Contains(p.Name));
            }

            return properties;
        }

        protected virtual object GetPropertyValue(PropertyInfo property, object instance) => property.GetValue(instance, null);

        protected virtual void SetPropertyValue(PropertyInfo property, object instance, object value)
        {
            var setter = property.GetSetMethod(true);
            setter?.Invoke(instance, new[] { value });
        }
    }
}
