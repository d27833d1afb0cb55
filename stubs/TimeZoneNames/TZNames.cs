// Stand-in for the TimeZoneNames library (outside code that no registry here serves): written from this program's calls.
namespace TimeZoneNames;

public static class TZNames
{
    /// <summary>
    /// The display name of a time zone, such as "(UTC-08:00) Pacific Time (Los Angeles)", given its
    /// Windows or IANA id; null when the zone is unknown. The names come from the machine's time
    /// zone data, in the language the process displays text in (the program asks for "en").
    /// </summary>
    public static string? GetDisplayNameForTimeZone(string timeZoneId, string languageCode)
    {
        return TimeZoneInfo.TryFindSystemTimeZoneById(timeZoneId, out var zone) ? zone.DisplayName : null;
    }
}
