/*
 * Flattens account commands and account resources to JSON by lifting the keys of their Details
 * object to the top level. When reading, every key that isn't a known public property goes back
 * into Details. Both converters build their set of known names once by reflection and skip
 * JsonIgnore members. Each step reserializes with this converter removed, so the default contract
 * does the real work without recursing back here.
 */
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Serialization;

public class CreateAccountCommandConverter : JsonConverter<CreateAccountCommand>
{
    /// <summary>
    /// Keys compare case-sensitively, so a JSON key "name" would not match a property Name and
    /// would land in Details.
    /// </summary>
    static readonly Dictionary<string, PropertyInfo> CreateAccountCommandPropertyNames =
        typeof(CreateAccountCommand)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty)
            .Where(info => !info.IsDefined(typeof(JsonIgnoreAttribute)))
            .ToDictionary(info => info.Name, info => info);

    public override void WriteJson(JsonWriter writer, CreateAccountCommand value, JsonSerializer serializer)
    {
        // Removing this converter stops FromObject from calling WriteJson again.
        var jObject = JObject.FromObject(value, serializer.WithoutConverter(this));
        var details = jObject["Details"];
        if (details != null && details.Type == JTokenType.Object)
        {
            // Only Details keys absent at the top level are copied, so the top level wins. For
            // example, top-level Name "x" plus Details {Name "y", Token "t"} writes Name "x" and
            // Token "t".
            foreach (var property in ((JObject)details).Properties())
                if (!jObject.ContainsKey(property.Name))
                    jObject.Add(property.Name, property.Value);
        }

        // Details is removed even when it is null or not an object.
        jObject.Remove("Details");
        jObject.WriteTo(writer);
    }

    public override CreateAccountCommand ReadJson(
        JsonReader reader,
        Type objectType,
        CreateAccountCommand? existingValue,
        bool hasExistingValue,
        JsonSerializer serializer)
    {
        var jObject = JObject.Load(reader);
        var details = new JObject();
        // For {"Name":"a","Token":"t"}, where only Name is a property, Details becomes
        // {"Token":"t"}. Token also stays at the top level.
        foreach (var property in jObject.Properties())
            if (!CreateAccountCommandPropertyNames.ContainsKey(property.Name))
                details.Add(property.Name, property.Value);

        // Add throws when the input already has a Details key.
        jObject.Add("Details", details);
        return jObject.ToObject<CreateAccountCommand>(serializer.WithoutConverter(this))!;
    }
}

public class AccountResourceConverter : JsonConverter<AccountResource>
{
    static readonly Dictionary<string, PropertyInfo> AccountResourcePropertyNames =
        typeof(AccountResource)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty)
            .Where(info => !info.IsDefined(typeof(JsonIgnoreAttribute)))
            .ToDictionary(info => info.Name, info => info);

    public override void WriteJson(JsonWriter writer, AccountResource value, JsonSerializer serializer)
    {
        var jObject = JObject.FromObject(value, serializer.WithoutConverter(this));
        var details = jObject["Details"];
        if (details != null && details.Type == JTokenType.Object)
        {
            foreach (var property in ((JObject)details).Properties())
                if (!jObject.ContainsKey(property.Name))
                    jObject.Add(property.Name, property.Value);
        }

        jObject.Remove("Details");
        jObject.WriteTo(writer);
    }

    public override AccountResource ReadJson(
        JsonReader reader,
        Type objectType,
        AccountResource? existingValue,
        bool hasExistingValue,
        JsonSerializer serializer)
    {
        var jObject = JObject.Load(reader);
        var details = new JObject();
        // Any key that is not an AccountResource property name, such as a type-specific field, is
        // copied into Details; an incoming Details object is merged in.
        foreach (var property in jObject.Properties())
            if (property.Name == "Details" && property.Value is JObject existingDetails)
                details.Merge(existingDetails);
            else if (!AccountResourcePropertyNames.ContainsKey(property.Name))
                details[property.Name] = property.Value;

        // Indexer assignment replaces any incoming Details instead of throwing, so input that
        // already nests its fields under Details can still be read.
        jObject["Details"] = details;
        return jObject.ToObject<AccountResource>(serializer.WithoutConverter(this))!;
    }
}
