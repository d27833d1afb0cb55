// Stand-in for the NCrontab.Advanced library (outside code that no registry here serves): written from this program's calls.
using NCrontab.Advanced.Enumerations;
using NCrontab.Advanced.Extensions;
using NCrontab.Advanced.Interfaces;

namespace NCrontab.Advanced.Filters;

/// <summary>"*": every value.</summary>
public class AnyFilter : ICronFilter
{
    public AnyFilter(CrontabFieldKind kind) => Kind = kind;
    public CrontabFieldKind Kind { get; }
    public bool IsMatch(DateTime value) => true;
    public override string ToString() => "*";
}

/// <summary>"?": no restriction from the day or day-of-week field, leaving it to the other one.</summary>
public class BlankDayOfMonthOrWeekFilter : ICronFilter
{
    public BlankDayOfMonthOrWeekFilter(CrontabFieldKind kind) => Kind = kind;
    public CrontabFieldKind Kind { get; }
    public bool IsMatch(DateTime value) => true;
    public override string ToString() => "?";
}

/// <summary>A single value, such as "5".</summary>
public class SpecificFilter : ICronFilter
{
    public SpecificFilter(int specificValue, CrontabFieldKind kind)
    {
        SpecificValue = specificValue;
        Kind = kind;
    }

    public int SpecificValue { get; }
    public CrontabFieldKind Kind { get; }

    public bool IsMatch(DateTime value) => FieldValue.Of(Kind, value) == FieldValue.Normalise(Kind, SpecificValue);
    public override string ToString() => SpecificValue.ToString();
}

/// <summary>An inclusive range, such as "1-5".</summary>
public class RangeFilter : ICronFilter
{
    public RangeFilter(int start, int end, CrontabFieldKind kind)
    {
        Start = start;
        End = end;
        Kind = kind;
    }

    public int Start { get; }
    public int End { get; }
    public CrontabFieldKind Kind { get; }

    public bool IsMatch(DateTime value)
    {
        var actual = FieldValue.Of(Kind, value);
        if (Kind == CrontabFieldKind.DayOfWeek && actual == 0 && End == 7)
            return true;
        return actual >= Start && actual <= End;
    }

    public override string ToString() => $"{Start}-{End}";
}

/// <summary>
/// Every step-th value from a start, optionally up to an end: "*/15", "8/4" or "1-20/5".
/// </summary>
public class StepFilter : ICronFilter
{
    public StepFilter(int start, int? end, int steps, bool fromAny, CrontabFieldKind kind)
    {
        Start = start;
        End = end;
        Steps = steps;
        FromAny = fromAny;
        Kind = kind;
    }

    public int Start { get; }
    public int? End { get; }
    public int Steps { get; }
    public bool FromAny { get; }
    public CrontabFieldKind Kind { get; }

    public bool IsMatch(DateTime value)
    {
        var actual = FieldValue.Of(Kind, value);
        var candidates = Kind == CrontabFieldKind.DayOfWeek && actual == 0 ? new[] { 0, 7 } : new[] { actual };
        return candidates.Any(v => v >= Start && (End == null || v <= End) && (v - Start) % Steps == 0);
    }

    public override string ToString()
    {
        if (FromAny) return $"*/{Steps}";
        return End == null ? $"{Start}/{Steps}" : $"{Start}-{End}/{Steps}";
    }
}

/// <summary>"L" in the day field: the last day of the month.</summary>
public class LastDayOfMonthFilter : ICronFilter
{
    public LastDayOfMonthFilter(CrontabFieldKind kind) => Kind = kind;
    public CrontabFieldKind Kind { get; }
    public bool IsMatch(DateTime value) => value.Day == DateTime.DaysInMonth(value.Year, value.Month);
    public override string ToString() => "L";
}

/// <summary>"LW" in the day field: the last Monday-to-Friday day of the month.</summary>
public class LastWeekdayOfMonthFilter : ICronFilter
{
    public LastWeekdayOfMonthFilter(CrontabFieldKind kind) => Kind = kind;
    public CrontabFieldKind Kind { get; }

    public bool IsMatch(DateTime value)
    {
        var day = new DateTime(value.Year, value.Month, DateTime.DaysInMonth(value.Year, value.Month));
        while (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
            day = day.AddDays(-1);
        return value.Day == day.Day;
    }

    public override string ToString() => "LW";
}

/// <summary>"15W" in the day field: the Monday-to-Friday day nearest to that day, within the month.</summary>
public class NearestWeekdayFilter : ICronFilter
{
    public NearestWeekdayFilter(int specificValue, CrontabFieldKind kind)
    {
        SpecificValue = specificValue;
        Kind = kind;
    }

    public int SpecificValue { get; }
    public CrontabFieldKind Kind { get; }

    public bool IsMatch(DateTime value)
    {
        var daysInMonth = DateTime.DaysInMonth(value.Year, value.Month);
        if (SpecificValue > daysInMonth)
            return false;
        var target = new DateTime(value.Year, value.Month, SpecificValue);
        if (target.DayOfWeek == DayOfWeek.Saturday)
            target = target.Day == 1 ? target.AddDays(2) : target.AddDays(-1);
        else if (target.DayOfWeek == DayOfWeek.Sunday)
            target = target.Day == daysInMonth ? target.AddDays(-2) : target.AddDays(1);
        return value.Day == target.Day;
    }

    public override string ToString() => $"{SpecificValue}W";
}

/// <summary>"5L" in the day-of-week field: the last such weekday of the month.</summary>
public class LastDayOfWeekInMonthFilter : ICronFilter
{
    public LastDayOfWeekInMonthFilter(int dayOfWeek, CrontabFieldKind kind)
    {
        DayOfWeek = dayOfWeek;
        Kind = kind;
    }

    public int DayOfWeek { get; }
    public CrontabFieldKind Kind { get; }

    public bool IsMatch(DateTime value) =>
        (int)value.DayOfWeek == FieldValue.Normalise(CrontabFieldKind.DayOfWeek, DayOfWeek)
        && value.Day + 7 > DateTime.DaysInMonth(value.Year, value.Month);

    public override string ToString() => $"{DayOfWeek}L";
}

/// <summary>"1#2" in the day-of-week field: the second Monday of the month.</summary>
public class SpecificDayOfWeekInMonthFilter : ICronFilter
{
    public SpecificDayOfWeekInMonthFilter(int dayOfWeek, int weekNumber, CrontabFieldKind kind)
    {
        DayOfWeek = dayOfWeek;
        WeekNumber = weekNumber;
        Kind = kind;
    }

    public int DayOfWeek { get; }
    public int WeekNumber { get; }
    public CrontabFieldKind Kind { get; }

    public bool IsMatch(DateTime value) =>
        (int)value.DayOfWeek == FieldValue.Normalise(CrontabFieldKind.DayOfWeek, DayOfWeek)
        && (value.Day - 1) / 7 + 1 == WeekNumber;

    public override string ToString() => $"{DayOfWeek}#{WeekNumber}";
}
