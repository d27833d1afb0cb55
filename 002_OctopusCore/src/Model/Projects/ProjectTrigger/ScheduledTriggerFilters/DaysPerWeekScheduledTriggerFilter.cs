/*
 * Scheduled trigger filter that runs once daily on a chosen set of weekdays, kept as seven
 * booleans. It builds on DailyScheduledTriggerFilter with the OnceDaily interval. ChangeDaysOfWeek
 * enforces that at least one day is set. The copy constructor supports DeepClone.
 */
using System;
using Newtonsoft.Json;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects.Events;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Projects;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;
using Octopus.Core.Util;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Versioning.Octopus;

namespace Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;

[GenerateIDeepCloneable]
public partial class DaysPerWeekScheduledTriggerFilter : DailyScheduledTriggerFilter
{
    /// <summary>
    /// Used only for JSON deserialization. It runs no validation, so every day starts false until
    /// the serializer sets the properties.
    /// </summary>
    [JsonConstructor]
    protected DaysPerWeekScheduledTriggerFilter() : base(TriggerFilterType.DaysPerWeekSchedule)
    {
    }

    /// <summary>
    /// Every day starts false, so a new filter needs at least one argument that is true. Passing
    /// all nulls or all false throws.
    /// </summary>
    public DaysPerWeekScheduledTriggerFilter(
        string? timezone,
        DateTime? startTime,
        bool? monday,
        bool? tuesday,
        bool? wednesday,
        bool? thursday,
        bool? friday,
        bool? saturday,
        bool? sunday)
        : base(TriggerFilterType.DaysPerWeekSchedule, DailyScheduledTriggerInterval.OnceDaily, timezone, startTime)
    {
        ChangeDaysOfWeek(monday, tuesday, wednesday, thursday, friday, saturday, sunday);
    }

    public bool Monday { get; private set; }
    public bool Tuesday { get; private set; }
    public bool Wednesday { get; private set; }
    public bool Thursday { get; private set; }
    public bool Friday { get; private set; }
    public bool Saturday { get; private set; }
    public bool Sunday { get; private set; }

    const string NoDaysSelected = "There must be at least one day selected for days per week scheduled triggers";

    /// <summary>
    /// A null argument leaves that day unchanged, so callers can update days partially. After the
    /// update, at least one day must be true. For example, if only Monday is set, a call with
    /// monday false and the rest null leaves no day set and throws. The properties are already
    /// assigned when it throws.
    /// </summary>
    public void ChangeDaysOfWeek(bool? monday, bool? tuesday, bool? wednesday, bool? thursday, bool? friday, bool? saturday, bool? sunday)
    {
        if (monday.HasValue) Monday = monday.Value;
        if (tuesday.HasValue) Tuesday = tuesday.Value;
        if (wednesday.HasValue) Wednesday = wednesday.Value;
        if (thursday.HasValue) Thursday = thursday.Value;
        if (friday.HasValue) Friday = friday.Value;
        if (saturday.HasValue) Saturday = saturday.Value;
        if (sunday.HasValue) Sunday = sunday.Value;

        if (Monday || Tuesday || Wednesday || Thursday || Friday || Saturday || Sunday)
        {
            return;
        }

        throw new DomainException(NoDaysSelected);
    }

    /// <summary>
    /// Copies the seven day flags after the base copy. DeepClone uses this constructor.
    /// </summary>
    protected DaysPerWeekScheduledTriggerFilter(DaysPerWeekScheduledTriggerFilter source) : base(source)
    {
        Monday = source.Monday;
        Tuesday = source.Tuesday;
        Wednesday = source.Wednesday;
        Thursday = source.Thursday;
        Friday = source.Friday;
        Saturday = source.Saturday;
        Sunday = source.Sunday;
    }

    public override DaysPerWeekScheduledTriggerFilter DeepClone()
    {
        return new DaysPerWeekScheduledTriggerFilter(this);
    }
}
