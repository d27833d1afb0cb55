/*
 * Converts a YamlDotNet document into a System.Text.Json node tree so JSON Patch operations can
 * address it. ToJsonNode recurses through mappings, sequences and scalars, and ScalarToJsonNode
 * decides each scalar's JSON type from its text and style. Tags are never read, so only style and
 * text shape the result.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace Octopus.Core.Features.Kubernetes.Patching;

/// <summary>
/// Turns a YAML document into the JSON tree that JSON Patch paths address. Plain scalars follow the
/// YAML core schema (null, booleans, integers and floats); quoted and block scalars stay strings.
/// </summary>
public static class YamlDocumentJsonExtensionMethods
{
    public static JsonNode? ToJsonNode(this YamlDocument document) => ToJsonNode(document.RootNode);

    static JsonNode? ToJsonNode(YamlNode node)
    {
        switch (node)
        {
            case YamlMappingNode mapping:
            {
                var jsonObject = new JsonObject();
                foreach (var (key, value) in mapping.Children)
                    jsonObject[key is YamlScalarNode keyScalar ? keyScalar.Value ?? "" : key.ToString()] = ToJsonNode(value);
                return jsonObject;
            }
            case YamlSequenceNode sequence:
                return new JsonArray(sequence.Children.Select(ToJsonNode).ToArray());
            case YamlScalarNode scalar:
                return ScalarToJsonNode(scalar);
            default:
                // Any other node kind becomes JSON null.
                return null;
        }
    }

    static JsonNode? ScalarToJsonNode(YamlScalarNode scalar)
    {
        var value = scalar.Value;
        if (scalar.Style != ScalarStyle.Plain)
            return JsonValue.Create(value ?? "");

        switch (value)
        {
            // An empty plain scalar, as in "key:" with nothing after it, reads as null.
            case null or "" or "~" or "null" or "Null" or "NULL":
                return null;
            case "true" or "True" or "TRUE":
                return JsonValue.Create(true);
            case "false" or "False" or "FALSE":
                return JsonValue.Create(false);
        }

        // Integers are tried first, so "42" and "+5" become longs while "4.2", "1e3" or an integer
        // too large for a long become doubles; "0x1A" matches neither and stays a string.
        if (long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer))
            return JsonValue.Create(integer);
        // The NaN and infinity check keeps text such as "NaN" or "Infinity", which double.TryParse
        // accepts, as strings, since JSON has no such numbers.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && !double.IsNaN(number) && !double.IsInfinity(number))
            return JsonValue.Create(number);

        return JsonValue.Create(value);
    }
}
