/*
 * Holds one logged line of an activity: when it happened, its category, message text, optional
 * detail and progress percentage. Number is the running line number a tree node assigns, and
 * GapLastNumber is the last hidden line number when the entry stands for a gap. Percentage never
 * reaches JSON, while Detail and GapLastNumber are left out at default values.
 */
using System;
using Newtonsoft.Json;

namespace Octopus.Core.Model.Logging
{
    public class ActivityLogEntry
    {
        /// <summary>
        /// Stamps the entry with the current UTC time.
        /// </summary>
        public ActivityLogEntry(ActivityLogEntryCategory category, string messageText, string detail = null, int? percentage = null)
    : this(DateTimeOffset.UtcNow, category, messageText, detail, percentage)
        {
        }

        public ActivityLogEntry(DateTimeOffset occurredAt, ActivityLogEntryCategory category, string messageText, string detail = null, int? percentage = null)
        {
            OccurredAt = occurredAt;
            Category = category;
            MessageText = messageText;
            Detail = detail;
            Percentage = percentage;
        }

        public DateTimeOffset OccurredAt { get; set; }

        public ActivityLogEntryCategory Category { get; set; }
        
        public string MessageText { get; set; }

        [JsonIgnore]
        public int? Percentage { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? Detail { get; set; }

        public int Number { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int GapLastNumber { get; set; }
    }
}
