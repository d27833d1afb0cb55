namespace CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;

/// <summary>
/// How often a recurring freeze repeats. The stored schedules and the API name the same four
/// kinds under other names (Once and DailyOrMultipleTimesPerDay for Daily, DaysPerWeek for Weekly,
/// DaysPerMonth for Monthly, DaysPerYear and Yearly for Annually): each of those names has the
/// value of its kind, so a schedule written under one name is read under the other.
/// </summary>
public enum RecurringScheduleType
{
    Daily,
    Weekly,
    Monthly,
    Annually,
    Once = Daily,
    DailyOrMultipleTimesPerDay = Daily,
    DaysPerWeek = Weekly,
    DaysPerMonth = Monthly,
    DaysPerYear = Annually,
    Yearly = Annually
}
