/*
 * Converts a JSON manifest to YAML by parsing it into an ExpandoObject with Newtonsoft.Json,
 * optionally narrowing it with a selector, and serializing the result with YamlDotNet.
 */
using Octopus.Core.Model.Exceptions;
using YamlDotNet.Serialization;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public static class JsonManifestToYamlConverter
{
    public static string JsonToYaml(string jsonManifest, Func<dynamic, dynamic>? selector = null)
    {
        // Input that deserializes to null, such as the JSON literal null, raises a
        // DomainException.
        dynamic expandoObject = GetManifestAsExpandoObjectForSerializationToYaml(jsonManifest) ?? throw new DomainException("Failed to convert JSON manifest to YAML");

        // If the selector returns null, the whole manifest is serialized instead.
        var value = selector?.Invoke(expandoObject) ?? expandoObject;

        var serializer = new Serializer();
        string yaml = serializer.Serialize(value);

        return yaml;
    }

    static dynamic? GetManifestAsExpandoObjectForSerializationToYaml(string jsonManifest)
    {
        var converter = new Newtonsoft.Json.Converters.ExpandoObjectConverter();
        return Newtonsoft.Json.JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(jsonManifest, converter);
    }
}
