// Stand-in for the NCrontab.Advanced library (outside code that no registry here serves): written from this program's calls.
using NCrontab.Advanced.Enumerations;

namespace NCrontab.Advanced.Extensions;

static class FieldValue
{
    /// <summary>The value of the field in a date; day-of-week counts Sunday as 0.</summary>
    public static int Of(CrontabFieldKind kind, DateTime value) => kind switch
    {
        CrontabFieldKind.Second => value.Second,
        CrontabFieldKind.Minute => value.Minute,
        CrontabFieldKind.Hour => value.Hour,
        CrontabFieldKind.Day => value.Day,
        CrontabFieldKind.Month => value.Month,
        CrontabFieldKind.DayOfWeek => (int)value.DayOfWeek,
        CrontabFieldKind.Year => value.Year,
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>Day-of-week 7 is Sunday as well as 0.</summary>
    public static int Normalise(CrontabFieldKind kind, int value) => kind == CrontabFieldKind.DayOfWeek && value == 7 ? 0 : value;
}
