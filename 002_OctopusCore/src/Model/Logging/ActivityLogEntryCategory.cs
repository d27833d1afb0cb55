/*
 * Lists activity log entry categories. Values follow declaration order, so Trace is zero and is
 * the default.
 */
namespace Octopus.Core.Model.Logging
{
    public enum ActivityLogEntryCategory
    {
        Trace,
        Verbose,
        Info,
        Wait,
        Highlight,
        Gap,
        Alert,
        Warning,
        Error,
        Fatal,
        Planned,
        Updated,
        Finished,
        Abandoned,
        Retry,
        Progress
    }
}
