/*
 * Flattens the platform hub create command and the plain and platform hub modify commands to JSON
 * by lifting Details keys to the top level. When reading, every key that isn't a known public
 * property is gathered back into a Details object. Each of the four converters caches its own
 * type's property names once by reflection and skips JsonIgnore members. They call the serializer
 * with themselves removed, so the default contract handles the rest. Reading adds Details with
 * JObject.Add, so input that already has a Details key makes it throw.
 */
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Serialization.Json;

public class CreatePlatformHubAccountCommandConverter : JsonConverter<CreatePlatformHubAccountBffCommand>
{
    /// <summary>
    /// Built once for this type when the class is first used. Keys compare case-sensitively, so
    /// "name" would not match a property Name and would land in Details.
    /// </summary>
    static readonly Dictionary<string, PropertyInfo> CreatePlatformHubAccountCommandPropertyNames =
        typeof(CreatePlatformHubAccountBffCommand)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty)
            .Where(info => !info.IsDefined(typeof(JsonIgnoreAttribute)))
            .ToDictionary(info => info.Name, info => info);

    public override void WriteJson(JsonWriter writer, CreatePlatformHubAccountBffCommand value, JsonSerializer serializer)
    {
        // Removing this converter from the serializer lets FromObject produce the default shape
        // without calling WriteJson again.
        var jObject = JObject.FromObject(value, serializer.WithoutConverter(this));
        var details = jObject["Details"];
        if (details != null && details.Type == JTokenType.Object)
        {
            // Only Details keys absent at the top level are copied, so the top level wins. For
            // example, top-level Name "x" plus Details {Name "y", Url "u"} writes Name "x" and Url
            // "u".
            foreach (var property in ((JObject)details).Properties())
                if (!jObject.ContainsKey(property.Name))
                    jObject.Add(property.Name, property.Value);
        }

        // Details is removed whether or not it was an object, so a null Details is dropped too.
        jObject.Remove("Details");
        jObject.WriteTo(writer);
    }

    public override CreatePlatformHubAccountBffCommand ReadJson(
        JsonReader reader,
        Type objectType,
        CreatePlatformHubAccountBffCommand? existingValue,
        bool hasExistingValue,
        JsonSerializer serializer)
    {
        var jObject = JObject.Load(reader);
        var details = new JObject();
        // Unknown keys are copied into Details but also stay at the top level. For
        // {"Name":"a","Url":"u"}, where only Name is a property, Details becomes {"Url":"u"}.
        foreach (var property in jObject.Properties())
            if (!CreatePlatformHubAccountCommandPropertyNames.ContainsKey(property.Name))
                details.Add(property.Name, property.Value);

        jObject.Add("Details", details);
        return jObject.ToObject<CreatePlatformHubAccountBffCommand>(serializer.WithoutConverter(this))!;
    }
}

public class ModifyAccountCommandConverter : JsonConverter<ModifyAccountCommand>
{
    /// <summary>
    /// Holds ModifyAccountCommand's own property names, so only keys it declares stay out of
    /// Details.
    /// </summary>
    static readonly Dictionary<string, PropertyInfo> CreateAccountCommandPropertyNames =
        typeof(ModifyAccountCommand)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty)
            .Where(info => !info.IsDefined(typeof(JsonIgnoreAttribute)))
            .ToDictionary(info => info.Name, info => info);

    public override void WriteJson(JsonWriter writer, ModifyAccountCommand value, JsonSerializer serializer)
    {
        // Flattens the same way as the platform hub create converter, using ModifyAccountCommand's
        // serialized shape.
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

    public override ModifyAccountCommand ReadJson(
        JsonReader reader,
        Type objectType,
        ModifyAccountCommand? existingValue,
        bool hasExistingValue,
        JsonSerializer serializer)
    {
        var jObject = JObject.Load(reader);
        var details = new JObject();
        // An empty input object still yields an empty Details rather than no Details.
        foreach (var property in jObject.Properties())
            if (!CreateAccountCommandPropertyNames.ContainsKey(property.Name))
                details.Add(property.Name, property.Value);

        jObject.Add("Details", details);
        return jObject.ToObject<ModifyAccountCommand>(serializer.WithoutConverter(this))!;
    }
}

public class ModifyPlatformHubAccountCommandConverter : JsonConverter<ModifyPlatformHubAccountBffCommand>
{
    /// <summary>
    /// Holds the platform hub modify command's property names.
    /// </summary>
    static readonly Dictionary<string, PropertyInfo> CreateAccountCommandPropertyNames =
        typeof(ModifyPlatformHubAccountBffCommand)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty)
            .Where(info => !info.IsDefined(typeof(JsonIgnoreAttribute)))
            .ToDictionary(info => info.Name, info => info);

    public override void WriteJson(JsonWriter writer, ModifyPlatformHubAccountBffCommand value, JsonSerializer serializer)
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

    public override ModifyPlatformHubAccountBffCommand ReadJson(
        JsonReader reader,
        Type objectType,
        ModifyPlatformHubAccountBffCommand? existingValue,
        bool hasExistingValue,
        JsonSerializer serializer)
    {
        var jObject = JObject.Load(reader);
        var details = new JObject();
        // Each key is checked against this type's names rather than the plain modify command's, so
        // the two converters can split the same JSON differently.
        foreach (var property in jObject.Properties())
            if (!CreateAccountCommandPropertyNames.ContainsKey(property.Name))
                details.Add(property.Name, property.Value);

        jObject.Add("Details", details);
        return jObject.ToObject<ModifyPlatformHubAccountBffCommand>(serializer.WithoutConverter(this))!;
    }
}
