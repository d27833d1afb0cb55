using System;

namespace Octopus.Core.Resources
{
    /// <summary>
    /// One entry of an activity log as the API shows it: its category, message, optional detail
    /// and, when known, the time it occurred.
    /// </summary>
    public class ActivityLogElement
    {
        public string? Category { get; set; }
        public string? MessageText { get; set; }
        public string? Detail { get; set; }
        public DateTimeOffset? OccurredAt { get; set; }
    }
}
