/*
 * Supplies the inherited-class converter base with a map from each TriggerFilterType value to its
 * concrete TriggerFilter class, and names FilterType as the JSON property holding that value. The
 * map covers the machine, feed, Arc feed and Git filters and the daily, days-per-week, once-daily,
 * continuous-daily, days-per-month and cron schedule filters.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Resources.Triggers;
using CalvaDor.Extensibility.JsonConverters;

namespace Octopus.Core.Features.Features.ProjectTrigger
{
    public class TriggerFilterConverter : InheritedClassConverter<TriggerFilter, TriggerFilterType>
    {
        /// <summary>
        /// Static, so all converter instances share one map; each key must be unique, or the
        /// initializer throws when the type is first used.
        /// </summary>
        static readonly IDictionary<TriggerFilterType, Type> FilterTypes = new Dictionary<TriggerFilterType, Type>
        {
            {TriggerFilterType.MachineFilter, typeof(MachineFilter)},
            {TriggerFilterType.DailySchedule, typeof(DailyScheduledTriggerFilter)},
            {TriggerFilterType.DaysPerWeekSchedule, typeof(DaysPerWeekScheduledTriggerFilter)},
            {TriggerFilterType.OnceDailySchedule, typeof(OnceDailyScheduledTriggerFilter)},
            {TriggerFilterType.ContinuousDailySchedule, typeof(ContinuousDailyScheduledTriggerFilter)},
            {TriggerFilterType.DaysPerMonthSchedule, typeof(DaysPerMonthScheduledTriggerFilter)},
            {TriggerFilterType.CronExpressionSchedule, typeof(CronScheduledTriggerFilter)},
            {TriggerFilterType.FeedFilter, typeof(FeedFilter)},
            {TriggerFilterType.ArcFeedFilter, typeof(ArcFeedFilter)},
            {TriggerFilterType.GitFilter, typeof(GitFilter)}
        };
        
        protected override IDictionary<TriggerFilterType, Type> DerivedTypeMappings => FilterTypes;
        protected override string TypeDesignatingPropertyName => "FilterType";
    }
}
