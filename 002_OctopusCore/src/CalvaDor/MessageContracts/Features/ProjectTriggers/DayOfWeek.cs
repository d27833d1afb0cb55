namespace CalvaDor.MessageContracts.Features.ProjectTriggers;

/// <summary>
/// A day of the week, counted from Sunday (0), for schedules that run on an ordinal weekday of
/// the month, such as the second Tuesday.
/// </summary>
public enum DayOfWeek
{
    Sunday = 0,
    Monday = 1,
    Tuesday = 2,
    Wednesday = 3,
    Thursday = 4,
    Friday = 5,
    Saturday = 6
}
