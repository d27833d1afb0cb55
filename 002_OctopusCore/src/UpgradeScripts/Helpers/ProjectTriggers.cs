/*
 * Upgrade-script copies of the project trigger model, plus a JSON converter for day-of-week flag
 * values. A ProjectTrigger pairs a schedule filter with a trigger action. TriggerFilter keeps its
 * filter type out of the serialized JSON. DaysOfWeekFlagConverter reads a JSON array of day names
 * into one integer and writes a flag value back out as an array of quoted names.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Octopus.Core.UpgradeScripts.Helpers.ScheduledTriggerFilters;
#pragma warning disable CS8618, CS9264

namespace Octopus.Core.UpgradeScripts.Helpers
{
    public class ProjectTrigger
    {
        public ScheduleTriggerFilter Filter { get; set; }
        public TriggerAction Action { get; set; }
    }

    public abstract class TriggerFilter
    {

        protected TriggerFilter(TriggerFilterType filterType)
        {

            FilterType = filterType;

        }

        [JsonIgnore]
        public TriggerFilterType FilterType { get; }
    }

    public class DaysOfWeekFlagConverter : JsonConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            int daysOfWeek = 0;

            // Any token other than an array start yields 0, meaning no days, and the reader is not
            // advanced.
            if (reader.TokenType != JsonToken.StartArray) return daysOfWeek;
            
            reader.Read();
            while (reader.TokenType != JsonToken.EndArray)
            {
                // Names are parsed case-insensitively and their values summed, so
                // ["monday","Friday"] gives Monday plus Friday.
                daysOfWeek += (int) Enum.Parse(objectType, reader.Value.ToString(), true);
                reader.Read();
            }

            return daysOfWeek;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A flags enum's ToString joins the set names with ", ", so Monday|Friday becomes
            // "Monday, Friday" and is written raw as ["Monday", "Friday"].
            var daysOfWeek = value.ToString().Split(new[] {", "}, StringSplitOptions.RemoveEmptyEntries)
                .Select(f => "\"" + f + "\"");
            writer.WriteRawValue("[" + string.Join(", ", daysOfWeek) + "]");
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(Octopus.Core.Resources.DaysOfWeek).IsAssignableFrom(objectType);
        }
    }
}
