/*
 * A Newtonsoft.Json converter that handles only Href values. On writing, it expands a leading '~'
 * through a base-path delegate that is called on every write. On reading, it wraps any JSON string
 * into an Href without undoing that expansion.
 */
using System;
using CalvaDor.MessageContracts;
using Newtonsoft.Json;

namespace Octopus.Core.Serialization
{
    /// <summary>
    /// Writes links ("~/api/...") with the leading "~" replaced by the application's base path, and reads them back as <see cref="Href"/>.
    /// </summary>
    public class HrefConverter : JsonConverter
    {
        readonly Func<string> getBasePath;

        public HrefConverter() : this(() => string.Empty)
        {
        }

        public HrefConverter(Func<string> getBasePath)
        {
            this.getBasePath = getBasePath;
        }

        public override bool CanConvert(Type objectType) => objectType == typeof(Href);

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            if (value is not Href href)
            {
                writer.WriteNull();
                return;
            }

            string link = href;
            // Example: with base path '/octopus/' and link '~/api/spaces' the output is
            // '/octopus/api/spaces'. With the default empty base path the same link becomes
            // '/api/spaces'. Links without a '~' are written unchanged.
            writer.WriteValue(link.StartsWith("~") ? getBasePath().TrimEnd('/') + link.Substring(1) : link);
        }

        /// <summary>
        /// A token that is not a string, such as a number or a JSON null, reads as null.
        /// </summary>
        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
            => reader.Value is string link ? new Href(link) : null;
    }
}
