/*
 * Writes an EventCategory to JSON as the text from its ToFriendlyString method; the converter only
 * writes, and any attempt to read a category back through it throws.
 */
using System;
using Newtonsoft.Json;
using Octopus.Core.Model.Events;

namespace Octopus.Core.EventRetention
{
    class EventCategoryJsonConverter : JsonConverter<EventCategory>
    {
        public override void WriteJson(JsonWriter writer, EventCategory value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToFriendlyString());
        }

        public override EventCategory ReadJson(JsonReader reader, Type objectType, EventCategory existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
