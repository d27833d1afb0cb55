namespace CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;

/// <summary>
/// When a recurring freeze stops repeating: never, on a date, or after a number of occurrences.
/// </summary>
public enum RecurringScheduleEndType
{
    Never,
    OnDate,
    NumberOfOccurrences
}
