// Stand-in for the NCrontab.Advanced library (outside code that no registry here serves): written from this program's calls.
using System.Globalization;
using NCrontab.Advanced.Enumerations;
using NCrontab.Advanced.Exceptions;
using NCrontab.Advanced.Filters;
using NCrontab.Advanced.Interfaces;

namespace NCrontab.Advanced;

/// <summary>
/// A parsed cron string. Fields are ANDed; the comma-separated parts of one field are ORed.
/// Occurrences are whole seconds (whole minutes when the format has no seconds field).
/// </summary>
public class CrontabSchedule
{
    static readonly string[] MonthNames = { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };
    static readonly string[] DayNames = { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };

    readonly int[] seconds;
    readonly int[] minutes;
    readonly int[] hours;

    CrontabSchedule(CronStringFormat format, Dictionary<CrontabFieldKind, List<ICronFilter>> filters)
    {
        Format = format;
        Filters = filters;
        seconds = AllowedValues(CrontabFieldKind.Second, 0, 59, defaultValue: 0);
        minutes = AllowedValues(CrontabFieldKind.Minute, 0, 59, defaultValue: 0);
        hours = AllowedValues(CrontabFieldKind.Hour, 0, 23, defaultValue: 0);
    }

    public CronStringFormat Format { get; }

    public Dictionary<CrontabFieldKind, List<ICronFilter>> Filters { get; }

    public static CrontabSchedule Parse(string expression, CronStringFormat format = CronStringFormat.Default)
    {
        if (expression == null)
            throw new ArgumentNullException(nameof(expression));

        var fields = expression.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var kinds = FieldKinds(format);
        if (fields.Length != kinds.Length)
            throw new CrontabException($"'{expression}' has {fields.Length} fields; the {format} format expects {kinds.Length}.");

        var filters = new Dictionary<CrontabFieldKind, List<ICronFilter>>();
        for (var i = 0; i < kinds.Length; i++)
            filters[kinds[i]] = fields[i].Split(',').Select(part => ParseFilter(part, kinds[i], expression)).ToList();

        return new CrontabSchedule(format, filters);
    }

    /// <summary>The first occurrence after the base time, or DateTime.MaxValue when there is none.</summary>
    public DateTime GetNextOccurrence(DateTime baseTime) => GetNextOccurrence(baseTime, DateTime.MaxValue);

    /// <summary>The first occurrence after the base time and before the end time, or the end time when there is none.</summary>
    public DateTime GetNextOccurrence(DateTime baseTime, DateTime endTime)
    {
        return FindNext(baseTime, endTime) ?? endTime;
    }

    /// <summary>Every occurrence after the base time and before the end time, in order.</summary>
    public IEnumerable<DateTime> GetNextOccurrences(DateTime baseTime, DateTime endTime)
    {
        var current = baseTime;
        while (true)
        {
            var next = FindNext(current, endTime);
            if (next == null)
                yield break;
            yield return next.Value;
            current = next.Value;
        }
    }

    /// <summary>The last occurrence at or before the base time, or DateTime.MinValue when there is none.</summary>
    public DateTime GetPreviousOccurrence(DateTime baseTime)
    {
        var baseSecond = new DateTime(baseTime.Year, baseTime.Month, baseTime.Day, baseTime.Hour, baseTime.Minute, baseTime.Second, baseTime.Kind);
        for (var day = baseSecond.Date; ; day = day.AddDays(-1))
        {
            if (!YearMatches(day.Year))
            {
                if (day.Year == 1) break;
                day = new DateTime(day.Year, 1, 1, 0, 0, 0, baseTime.Kind);
                continue;
            }
            if (!MonthMatches(day))
            {
                if (day.Year == 1 && day.Month == 1) break;
                day = new DateTime(day.Year, day.Month, 1, 0, 0, 0, baseTime.Kind);
                continue;
            }
            if (DayMatches(day))
            {
                var limit = day == baseSecond.Date ? baseSecond.TimeOfDay : (TimeSpan?)null;
                var time = LatestTime(limit);
                if (time != null)
                    return DateTime.SpecifyKind(day + time.Value, baseTime.Kind);
            }
            if (day == DateTime.MinValue.Date)
                break;
        }
        return DateTime.MinValue;
    }

    DateTime? FindNext(DateTime baseTime, DateTime endTime)
    {
        if (baseTime >= DateTime.MaxValue.AddDays(-1))
            return null;
        for (var day = baseTime.Date; day < endTime && day < DateTime.MaxValue.Date; day = day.AddDays(1))
        {
            if (!YearMatches(day.Year))
            {
                if (day.Year >= DateTime.MaxValue.Year) return null;
                day = new DateTime(day.Year + 1, 1, 1, 0, 0, 0, baseTime.Kind).AddDays(-1);
                continue;
            }
            if (!MonthMatches(day))
            {
                if (day.Year >= DateTime.MaxValue.Year && day.Month == 12) return null;
                day = new DateTime(day.Year, day.Month, 1, 0, 0, 0, baseTime.Kind).AddMonths(1).AddDays(-1);
                continue;
            }
            if (!DayMatches(day))
                continue;

            var after = day == baseTime.Date ? baseTime.TimeOfDay : (TimeSpan?)null;
            var time = EarliestTime(after);
            if (time == null)
                continue;
            var occurrence = DateTime.SpecifyKind(day + time.Value, baseTime.Kind);
            return occurrence < endTime ? occurrence : null;
        }
        return null;
    }

    /// <summary>The earliest time of day strictly after the given one (any time when null).</summary>
    TimeSpan? EarliestTime(TimeSpan? after)
    {
        foreach (var hour in hours)
        foreach (var minute in minutes)
        foreach (var second in seconds)
        {
            var time = new TimeSpan(hour, minute, second);
            if (after == null || time > after.Value)
                return time;
        }
        return null;
    }

    /// <summary>The latest time of day at or before the given one (any time when null).</summary>
    TimeSpan? LatestTime(TimeSpan? atOrBefore)
    {
        for (var h = hours.Length - 1; h >= 0; h--)
        for (var m = minutes.Length - 1; m >= 0; m--)
        for (var s = seconds.Length - 1; s >= 0; s--)
        {
            var time = new TimeSpan(hours[h], minutes[m], seconds[s]);
            if (atOrBefore == null || time <= atOrBefore.Value)
                return time;
        }
        return null;
    }

    bool YearMatches(int year) =>
        !Filters.TryGetValue(CrontabFieldKind.Year, out var filters) || filters.Any(f => f.IsMatch(new DateTime(year, 1, 1)));

    bool MonthMatches(DateTime day) => Filters[CrontabFieldKind.Month].Any(f => f.IsMatch(day));

    bool DayMatches(DateTime day) =>
        Filters[CrontabFieldKind.Day].Any(f => f.IsMatch(day)) && Filters[CrontabFieldKind.DayOfWeek].Any(f => f.IsMatch(day));

    int[] AllowedValues(CrontabFieldKind kind, int min, int max, int defaultValue)
    {
        if (!Filters.TryGetValue(kind, out var filters))
            return new[] { defaultValue };
        var probe = new DateTime(2000, 1, 1);
        return Enumerable.Range(min, max - min + 1)
            .Where(v => filters.Any(f => f.IsMatch(kind switch
            {
                CrontabFieldKind.Second => probe.AddSeconds(v),
                CrontabFieldKind.Minute => probe.AddMinutes(v),
                _ => probe.AddHours(v)
            })))
            .ToArray();
    }

    static CrontabFieldKind[] FieldKinds(CronStringFormat format)
    {
        var kinds = new List<CrontabFieldKind>();
        if (format is CronStringFormat.WithSeconds or CronStringFormat.WithSecondsAndYears)
            kinds.Add(CrontabFieldKind.Second);
        kinds.AddRange(new[] { CrontabFieldKind.Minute, CrontabFieldKind.Hour, CrontabFieldKind.Day, CrontabFieldKind.Month, CrontabFieldKind.DayOfWeek });
        if (format is CronStringFormat.WithYears or CronStringFormat.WithSecondsAndYears)
            kinds.Add(CrontabFieldKind.Year);
        return kinds.ToArray();
    }

    static (int Min, int Max) Bounds(CrontabFieldKind kind) => kind switch
    {
        CrontabFieldKind.Second => (0, 59),
        CrontabFieldKind.Minute => (0, 59),
        CrontabFieldKind.Hour => (0, 23),
        CrontabFieldKind.Day => (1, 31),
        CrontabFieldKind.Month => (1, 12),
        CrontabFieldKind.DayOfWeek => (0, 7),
        _ => (1, 9999)
    };

    static ICronFilter ParseFilter(string text, CrontabFieldKind kind, string expression)
    {
        var part = text.Trim().ToUpperInvariant();
        if (part.Length == 0)
            throw new CrontabException($"'{expression}' has an empty {kind} value.");

        if (part == "*")
            return new AnyFilter(kind);
        if (part == "?" && kind is CrontabFieldKind.Day or CrontabFieldKind.DayOfWeek)
            return new BlankDayOfMonthOrWeekFilter(kind);

        if (kind == CrontabFieldKind.Day)
        {
            if (part == "L") return new LastDayOfMonthFilter(kind);
            if (part == "LW") return new LastWeekdayOfMonthFilter(kind);
            if (part.EndsWith("W") && part.Length > 1)
                return new NearestWeekdayFilter(ParseValue(part[..^1], kind, expression), kind);
        }

        if (kind == CrontabFieldKind.DayOfWeek)
        {
            if (part.EndsWith("L") && part.Length > 1)
                return new LastDayOfWeekInMonthFilter(ParseValue(part[..^1], kind, expression), kind);
            var hash = part.IndexOf('#');
            if (hash > 0)
            {
                var week = ParseNumber(part[(hash + 1)..], expression);
                if (week < 1 || week > 5)
                    throw new CrontabException($"'{expression}': the week number in '{text}' must be 1 to 5.");
                return new SpecificDayOfWeekInMonthFilter(ParseValue(part[..hash], kind, expression), week, kind);
            }
        }

        var slash = part.IndexOf('/');
        if (slash >= 0)
        {
            var steps = ParseNumber(part[(slash + 1)..], expression);
            if (steps <= 0)
                throw new CrontabException($"'{expression}': the step in '{text}' must be greater than zero.");
            var from = part[..slash];
            if (from == "*")
                return new StepFilter(Bounds(kind).Min, null, steps, true, kind);
            var dash = from.IndexOf('-');
            if (dash > 0)
                return new StepFilter(ParseValue(from[..dash], kind, expression), ParseValue(from[(dash + 1)..], kind, expression), steps, false, kind);
            return new StepFilter(ParseValue(from, kind, expression), null, steps, false, kind);
        }

        var rangeDash = part.IndexOf('-');
        if (rangeDash > 0)
        {
            var start = ParseValue(part[..rangeDash], kind, expression);
            var end = ParseValue(part[(rangeDash + 1)..], kind, expression);
            if (end < start)
                throw new CrontabException($"'{expression}': the range '{text}' ends before it starts.");
            return new RangeFilter(start, end, kind);
        }

        return new SpecificFilter(ParseValue(part, kind, expression), kind);
    }

    static int ParseValue(string text, CrontabFieldKind kind, string expression)
    {
        int value;
        var monthIndex = Array.IndexOf(MonthNames, text);
        var dayIndex = Array.IndexOf(DayNames, text);
        if (kind == CrontabFieldKind.Month && monthIndex >= 0)
            value = monthIndex + 1;
        else if (kind == CrontabFieldKind.DayOfWeek && dayIndex >= 0)
            value = dayIndex;
        else
            value = ParseNumber(text, expression);

        var (min, max) = Bounds(kind);
        if (value < min || value > max)
            throw new CrontabException($"'{expression}': {value} is out of range for the {kind} field ({min}-{max}).");
        return value;
    }

    static int ParseNumber(string text, string expression)
    {
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            throw new CrontabException($"'{expression}': '{text}' is not a valid value.");
        return value;
    }
}
