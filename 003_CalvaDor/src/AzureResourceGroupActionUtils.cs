using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

public static class AzureResourceGroupActionUtils
{
    public static Dictionary<string, string> ExtractParameterTypes(string template)
    {
        // Comments are ignored so hand-written templates still parse; malformed JSON throws a
        // JsonReaderException here.
        var templateJson = JObject.Parse(template, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore, LineInfoHandling = LineInfoHandling.Ignore });
        var dict = new Dictionary<string, string>();
        // A template with no "parameters" section yields an empty map rather than an error.
        if (!templateJson.TryGetValue("parameters", out var parameters))
            return dict;

        foreach (var property in parameters)
        {
            if (!(property is JProperty jproperty))
                continue;

            var name = jproperty.Name;
            // A parameter without a "type" is kept with a null type.
            var type = jproperty.Value.SelectToken("type")?.Value<string>();

            // Add throws on a repeated name, so a template listing the same parameter twice fails
            // here.
            dict.Add(name, type);
        }

        return dict;
    }

    /// <summary>
    /// Rebuilds the parameters document, evaluating variables in each value and writing it back as
    /// the declared type. Every parameter must appear in parameterMetadata or the indexer throws
    /// KeyNotFoundException.
    /// </summary>
    public static string TemplateParameters(string parametersJson, IReadOnlyDictionary<string, string> parameterMetadata,
        IImmutableVariableDictionary contextVariables)
    {
        using (var sw = new System.IO.StringWriter())
        using (JsonWriter writer = new JsonTextWriter(sw))
        {
            writer.Formatting = Formatting.Indented;

            var parametersJObject = JObject.Parse(parametersJson, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore, LineInfoHandling = LineInfoHandling.Ignore });

            writer.WriteStartObject();

            foreach (var jToken in parametersJObject)
            {
                var parameterName = jToken.Key;
                var value = jToken.Value.SelectToken("value");

                string valueJson;
                if (value is JValue jValue)
                {
                    // A JSON null value has a null Value, which is carried through as null.
                    valueJson = jValue.Value?.ToString();
                }
                else
                {
                    //The value is not a literal, it's another json type so we want to serialize as is
                    valueJson = value?.ToString(Formatting.None);
                }
                // Variable substitution runs on the text form, so "#{Port}" may become "8080"
                // before the type decides how it is written.
                var evaluatedValueJson = contextVariables.EvaluateIgnoringErrors(valueJson);

                //Now we need to re-write it back to the parameter format ARM expects
                writer.WritePropertyName(parameterName);
                writer.WriteStartObject();
                writer.WritePropertyName("value");

                var type = parameterMetadata[parameterName];
                switch (type)
                {
                    case var _ when evaluatedValueJson == null:
                        // A null value is written as null, whatever the declared type.
                        writer.WriteNull();
                        break;
                    case "string":
                    case "securestring":
                        writer.WriteValue(evaluatedValueJson);
                        break;
                    case "int":
                        // A value that does not parse is reported rather than written as 0.
                        if (!int.TryParse(evaluatedValueJson, out var intValue))
                            throw new System.FormatException($"Parameter '{parameterName}' value '{evaluatedValueJson}' is not a valid int.");
                        writer.WriteValue(intValue);
                        break;
                    case "bool":
                        // Likewise an unparsable bool is reported rather than written as false.
                        if (!bool.TryParse(evaluatedValueJson, out var boolValue))
                            throw new System.FormatException($"Parameter '{parameterName}' value '{evaluatedValueJson}' is not a valid bool.");
                        writer.WriteValue(boolValue);
                        break;
                    default:
                        // Objects, arrays and unknown types are emitted as raw JSON, so the
                        // evaluated text must itself be valid JSON.
                        writer.WriteRawValue(evaluatedValueJson);
                        break;
                }

                writer.WriteEndObject();
            }

            writer.WriteEndObject();
            // Flush before reading the StringWriter so buffered output is included.
            writer.Flush();
            return sw.ToString();
        }
    }
}
