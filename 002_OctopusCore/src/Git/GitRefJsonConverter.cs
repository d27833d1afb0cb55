/*
 * Converts JSON values into GitRef instances during Newtonsoft deserialization. A null or empty
 * string becomes null, and any non-string token raises a serialization error.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalvaDor.MessageContracts.Git;
using Octopus.Git;
using Octopus.TinyTypes.Json;

namespace Octopus.Core.Git
{
    public class GitRefJsonConverter : TinyTypeJsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(GitRef);
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.Value == null)
                return null;
            if (reader.Value is not string value)
            {
                var message = $"Error converting value {reader.Value} to type '{typeof(GitRef).FullName}'.";
                // When the reader tracks positions, the error carries the path, line and column so
                // the bad value can be found in the input.
                if (reader is IJsonLineInfo lineInfo)
                    throw new JsonSerializationException($"{message} Path {reader.Path}, line {lineInfo.LineNumber}, position {lineInfo.LinePosition}.", reader.Path, lineInfo.LineNumber, lineInfo.LinePosition, null);
                throw new JsonSerializationException(message);
            }

            // An empty string is treated like a JSON null rather than being passed to ToGitRef.
            return string.IsNullOrEmpty(value) ? null : value.ToGitRef();
        }
    }
}
