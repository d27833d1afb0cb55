/*
 * Abstract base for scheduled trigger filters, holding a validated timezone and the LastRun time.
 * Subclasses pick the filter type, and the type is passed to TriggerFilter.
 * ResetLastRunToPreviousOccurrenceOfCurrentSchedule turns the filter into a cron expression, finds
 * the last occurrence before now in the filter's timezone, and stores it in UTC. Copy constructors
 * carry both values into clones.
 */
using System;
using Octopus.Core.Converters;
using Octopus.Core.DomainEvents;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects.Events;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Projects;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Util;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Versioning.Octopus;

namespace Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters
{
    [GenerateIDeepCloneable]
    public abstract partial class ScheduleTriggerFilter : TriggerFilter
    {
        /// <summary>
        /// Each concrete filter must return a clone of its own type.
        /// </summary>
        public abstract override ScheduleTriggerFilter DeepClone();

        /// <summary>
        /// Leaves Timezone unset. Subclass JSON constructors use this one.
        /// </summary>
        protected ScheduleTriggerFilter(TriggerFilterType scheduleType) : base(scheduleType)
        {
        }

        /// <summary>
        /// Validates the timezone through ChangeTimezone, so a null or empty timezone throws a
        /// DomainException.
        /// </summary>
        protected ScheduleTriggerFilter(TriggerFilterType scheduleType, string timezone) : base(scheduleType)
        {
            ChangeTimezone(timezone);
        }

        public string Timezone { get; private set; }
        /// <summary>
        /// Has a public setter, unlike Timezone, so callers can update it after each run.
        /// </summary>
        public DateTime LastRun { get; set; }

        public void ChangeTimezone(string timezone)
        {
            if (string.IsNullOrEmpty(timezone))
            {
                throw new DomainException("Timezone must not be null or empty for scheduled project triggers");
            }

            Timezone = timezone;
        }
        
        /// <summary>
        /// If the converter gives no cron expression, or the parsed expression has no earlier
        /// occurrence, LastRun becomes DateTime.MinValue. Otherwise the previous occurrence is
        /// found relative to DateTime.UtcNow in Timezone and converted back to UTC.
        /// </summary>
        public void ResetLastRunToPreviousOccurrenceOfCurrentSchedule()
        {
            var cronExpression =
                new ScheduledTriggerFilterToCronExpressionConverter().GetCronExpression(this);
            
            if(cronExpression == null)
            {
                LastRun = DateTime.MinValue;
                return;
            }
            
            var previousOccurrence = CronExpressionParser.Parse(cronExpression)
                .GetPreviousOccurrenceInSpecifiedTimeZone(DateTime.UtcNow, Timezone);
            
            LastRun = previousOccurrence?.ConvertFromTimeZoneToUtc(Timezone) ?? DateTime.MinValue;
        }

        /// <summary>
        /// Copies Timezone directly without validation, together with LastRun.
        /// </summary>
        protected ScheduleTriggerFilter(ScheduleTriggerFilter source) : base(source)
        {
            Timezone = source.Timezone;
            LastRun = source.LastRun;
        }
    }
}
