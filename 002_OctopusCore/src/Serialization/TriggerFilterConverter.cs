/*
 * Tells the inherited-class base converter which concrete trigger filter resource matches each
 * TriggerFilterType, keyed by the "FilterType" property. The map covers the machine filter and
 * four schedule kinds.
 */
using System;
using CalvaDor.Extensibility.JsonConverters;
using System.Collections.Generic;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;

namespace Octopus.Core.Serialization
{
    public class TriggerFilterConverter : InheritedClassConverter<TriggerFilterResource, TriggerFilterType>
    {
        protected override IDictionary<TriggerFilterType, Type> DerivedTypeMappings { get { return FilterTypes; } }

        protected override string TypeDesignatingPropertyName { get { return "FilterType"; } }

        /// <summary>
        /// Daily, days per week, days per month and cron schedules each have their own resource
        /// class. A new filter type needs an entry here alongside its class.
        /// </summary>
        static readonly IDictionary<TriggerFilterType, Type> FilterTypes = new Dictionary<TriggerFilterType, Type>
        {
            {TriggerFilterType.MachineFilter, typeof (MachineFilterResource)},
            {TriggerFilterType.DailySchedule, typeof (DailyScheduledTriggerFilterResource)},
            {TriggerFilterType.DaysPerWeekSchedule, typeof (DaysPerWeekScheduledTriggerFilterResource)},
            {TriggerFilterType.DaysPerMonthSchedule, typeof (DaysPerMonthScheduledTriggerFilterResource)},
            {TriggerFilterType.CronExpressionSchedule, typeof (CronScheduledTriggerFilterResource)}
        };
    }
}
