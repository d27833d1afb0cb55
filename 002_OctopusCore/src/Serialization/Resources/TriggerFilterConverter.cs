using Octopus.Core.Resources.Triggers;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;
using CalvaDor.Extensibility.JsonConverters;

namespace Octopus.Core.Serialization.Resources;

/// <summary>
/// Maps each trigger filter type to its concrete filter resource class for the shared
/// inherited-class converter, which reads the discriminator from the "FilterType" property. Nine
/// filter types are covered: a machine filter, a feed filter, a Git filter and six schedule
/// filters. The schedule filter classes come from the ScheduledTriggers namespace.
/// </summary>
public class TriggerFilterConverter : InheritedClassConverter<TriggerFilterResource, TriggerFilterType>
{
    /// <summary>
    /// CronExpressionSchedule maps to CronScheduledTriggerFilterResource, and each of the other
    /// schedule kinds maps to a class whose name matches it.
    /// </summary>
    static readonly IDictionary<TriggerFilterType, Type> FilterTypes = new Dictionary<TriggerFilterType, Type>
    {
        {TriggerFilterType.MachineFilter, typeof(MachineFilterResource)},
        {TriggerFilterType.DailySchedule, typeof(DailyScheduledTriggerFilterResource)},
        {TriggerFilterType.DaysPerWeekSchedule, typeof(DaysPerWeekScheduledTriggerFilterResource)},
        {TriggerFilterType.OnceDailySchedule, typeof(OnceDailyScheduledTriggerFilterResource)},
        {TriggerFilterType.ContinuousDailySchedule, typeof(ContinuousDailyScheduledTriggerFilterResource)},
        {TriggerFilterType.DaysPerMonthSchedule, typeof(DaysPerMonthScheduledTriggerFilterResource)},
        {TriggerFilterType.CronExpressionSchedule, typeof(CronScheduledTriggerFilterResource)},
        {TriggerFilterType.FeedFilter, typeof(FeedFilterResource)},
        {TriggerFilterType.GitFilter, typeof(GitFilterResource)}
    };

    protected override IDictionary<TriggerFilterType, Type> DerivedTypeMappings => FilterTypes;
    protected override string TypeDesignatingPropertyName => "FilterType";
}
