/*
 * Gives the inherited-class converter base a pairing of RecurringScheduleType values with the
 * Daily, Weekly, Monthly and Annually schedule classes. It names Type as the designating JSON
 * property and overrides DefaultType with DailyRecurringSchedule.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.DeploymentFreezes.RecurringSchedules;
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;

namespace Octopus.Core.RelationalStorage.Converters;

public class RecurringScheduleConverter : InheritedClassConverter<RecurringSchedule, RecurringScheduleType>
{
    private static readonly IDictionary<RecurringScheduleType, Type> RecurringScheduleTypes =
        new Dictionary<RecurringScheduleType, Type>
        {
            {RecurringScheduleType.Daily, typeof(DailyRecurringSchedule)},
            {RecurringScheduleType.Weekly, typeof(WeeklyRecurringSchedule)},
            {RecurringScheduleType.Monthly, typeof(MonthlyRecurringSchedule)},
            {RecurringScheduleType.Annually, typeof(AnnuallyRecurringSchedule)}
        };

    /// <summary>
    /// Backs the DefaultType override; it is the same class that is mapped to
    /// RecurringScheduleType.Daily.
    /// </summary>
    private static readonly Type defaultType = typeof(DailyRecurringSchedule);
    protected override IDictionary<RecurringScheduleType, Type> DerivedTypeMappings => RecurringScheduleTypes;
    protected override string TypeDesignatingPropertyName => "Type";
    protected override Type DefaultType => defaultType;
}
