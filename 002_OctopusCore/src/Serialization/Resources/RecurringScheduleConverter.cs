/*
 * Maps each recurring schedule type to its concrete resource class for the shared inherited-class
 * converter, which reads the discriminator from the "Type" property. There are four entries:
 * daily, weekly, monthly and annually. Unlike the other converters in this set, it also supplies a
 * fallback class through DefaultType.
 */
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;

namespace Octopus.Core.Serialization.Resources;

public class RecurringScheduleConverter : InheritedClassConverter<RecurringScheduleResource, RecurringScheduleType>
{
    /// <summary>
    /// Each schedule type appears only once, because a duplicate key in this initializer would
    /// throw when the type is first loaded.
    /// </summary>
    static readonly IDictionary<RecurringScheduleType, Type> RecurringScheduleTypes = new Dictionary<RecurringScheduleType, Type>
    {
        {RecurringScheduleType.Daily, typeof(DailyRecurringScheduleResource)},
        {RecurringScheduleType.Weekly, typeof(WeeklyRecurringScheduleResource)},
        {RecurringScheduleType.Monthly, typeof(MonthlyRecurringScheduleResource)},
        {RecurringScheduleType.Annually, typeof(AnnuallyRecurringScheduleResource)}
    };

    // If the type is not set, default to DailyRecurringScheduleResource
    static readonly Type defaultType = typeof(DailyRecurringScheduleResource);

    protected override IDictionary<RecurringScheduleType, Type> DerivedTypeMappings => RecurringScheduleTypes;
    protected override string TypeDesignatingPropertyName => "Type";
    protected override Type? DefaultType => defaultType;
}
