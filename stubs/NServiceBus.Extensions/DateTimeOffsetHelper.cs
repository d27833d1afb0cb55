// Stand-in for the NServiceBus 8+ members that the served NServiceBus 7.0.1 lacks: reading a header's wire-formatted time as a DateTimeOffset.
namespace NServiceBus;

public static class DateTimeOffsetHelper
{
    /// <summary>
    /// Reads a time in NServiceBus's wire format (as in the TimeSent header), which is UTC, through
    /// 7.0.1's DateTimeExtensions.
    /// </summary>
    public static DateTimeOffset ToDateTimeOffset(string wireFormattedString) =>
        new(DateTime.SpecifyKind(DateTimeExtensions.ToUtcDateTime(wireFormattedString), DateTimeKind.Utc));
}
