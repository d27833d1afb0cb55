using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Serialization.Json;

public class AccountCommandConverter<T> : JsonConverter<T> where T : class
{
    private const string DetailsPropertyName = "Details";

    // When a account is serialized, any properties defined on a derived type that are not an Account will be moved into the "Details" object.
    // E.g. ServicePrincipalAccount.ClientId will be moved into "Details.ClientId"
    // Some readers of account resources need to read properties directly off the derived accounts,
    // with the expectation that they are at the serialized root and not in the "Details".
    // Unless they use this converter to read the account resources, which converts from the serialized format
    // back into the desired object structure
    readonly Dictionary<string, PropertyInfo> commandPropertyNames;

    public AccountCommandConverter()
    {
        // These are the public instance properties of T, minus the JsonIgnore ones. JSON
        // properties with these names stay at the root on read.
        commandPropertyNames = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty)
            .Where(info => !info.IsDefined(typeof(JsonIgnoreAttribute)))
            .ToDictionary(info => info.Name);
    }

    public override void WriteJson(JsonWriter writer, T? value, JsonSerializer serializer)
    {
        // Serializing without this converter keeps JObject.FromObject from recursing back into
        // WriteJson.
        var result = JObject.FromObject(value!, serializer.WithoutConverter(this));
        var details = result[DetailsPropertyName];
        if (details is { Type: JTokenType.Object })
        {
            foreach (var property in ((JObject)details).Properties())
            {
                // Root properties win over Details. With a root Name and a Details.Name, the root
                // Name is kept and Details.Name is dropped.
                if (!result.ContainsKey(property.Name))
                {
                    result.Add(property.Name, property.Value);
                }
            }
        }

        // "Details" is removed even when it isn't an object, so the output never carries it.
        result.Remove(DetailsPropertyName);
        result.WriteTo(writer);
    }

    public override T? ReadJson(JsonReader reader, Type objectType, T? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var result = JObject.Load(reader);

        var details = new JObject();
        foreach (var property in result.Properties())
        {
            // Names are matched case-sensitively. For example, ClientId on a T with no ClientId
            // property is copied into Details.ClientId.
            if (!commandPropertyNames.ContainsKey(property.Name))
            {
                details.Add(property.Name, property.Value);
            }
        }

        // The input must not already have a root "Details" property, because JObject.Add rejects a
        // duplicate name.
        result.Add(DetailsPropertyName, details);

        // Leaving this converter out keeps ToObject from recursing back into ReadJson.
        return result.ToObject<T>(serializer.WithoutConverter(this))!;
    }
}
