namespace Octopus.Core.Resources
{
    /// <summary>
    /// One entry of a log shown to the user (the server's recent log, or a machine's communication
    /// log): its category ("Info", "Error", ...), its text, when it happened, and its detail, such
    /// as an exception, when there is one and it was asked for.
    /// </summary>
    public class ActivityLogElement
    {
        public string? Category { get; set; }
        public string? MessageText { get; set; }
        public string? Detail { get; set; }
        public DateTimeOffset OccurredAt { get; set; }
    }
}
