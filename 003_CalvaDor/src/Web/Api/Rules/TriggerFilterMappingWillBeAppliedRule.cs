/*
 * Turns the filter part of a project trigger resource into the matching model filter. For schedule
 * filters it also stores the cron expression, the timezone and the next run time.
 * AfterMapBeforeStore picks the model class from FilterType plus the resource's runtime class.
 * ValidateAndMap then validates and either builds or updates trigger.Filter, and the schedule step
 * reads the filter that was just mapped. Machine filters return right after mapping, and a veto
 * from validation stops the schedule step.
 */
using System;
using Nancy.Validation;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;
using Octopus.Core.Util;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Mapping;

namespace CalvaDor.Web.Api.Rules
{
    public class TriggerFilterMappingWillBeAppliedRule : PersistenceRule<ProjectTrigger, Core.Resources.ProjectTriggerResource>
    {
        public override string Description => "Map the appropriate trigger filter to a project trigger.";
        public IResourceMapper ResourceMapper { get; set; }
        public IModelValidatorLocator ValidatorLocator { get; set; }
        public IScheduledTriggerFilterToCronExpressionConverter ScheduledTriggerFilterToCronExpressionConverter { get; set; }

        protected override void AfterMapBeforeStore(ProjectTrigger trigger, Core.Resources.ProjectTriggerResource resource, ISpecialRuleContext context)
        {
            // Each case maps only when FilterType and the resource class agree. On a mismatch the
            // case breaks without touching trigger.Filter, and the later schedule check decides
            // the outcome.
            switch (resource.Filter.FilterType)
            {
                case TriggerFilterType.Machine:
                    if (resource.Filter is MachineFilterResource machineFilter)
                    {
                        ValidateAndMap<MachineFilter>(trigger, machineFilter, context);
                        // Machine filters have no schedule, so the method returns here and skips
                        // the cron step below.
                        return;
                    }
                    // Machine type on a resource of another class drops to the schedule check.
                    // That resource is not a schedule resource in the machine case, so it ends in
                    // the filter-type veto.
                    break;

                case TriggerFilterType.Daily:
                    if (resource.Filter is DailyScheduledTriggerFilterResource dailyFilter)
                        ValidateAndMap<DailyScheduledTriggerFilter>(trigger, dailyFilter, context);
                    break;

                case TriggerFilterType.DaysPerWeek:
                    if (resource.Filter is DaysPerWeekScheduledTriggerFilterResource dayPerWeekFilter)
                        ValidateAndMap<DaysPerWeekScheduledTriggerFilter>(trigger, dayPerWeekFilter, context);
                    break;

                case TriggerFilterType.DaysPerMonth:
                    if (resource.Filter is DaysPerMonthScheduledTriggerFilterResource dayPerMonthFilter)
                        ValidateAndMap<DaysPerMonthScheduledTriggerFilter>(trigger, dayPerMonthFilter, context);
                    break;
                case TriggerFilterType.Cron:
                    if (resource.Filter is CronScheduledTriggerFilterResource cronFilter)
                        ValidateAndMap<CronScheduledTriggerFilter>(trigger, cronFilter, context);
                    break;

                // An unknown FilterType is vetoed and returns at once, before any of the filter is
                // touched.
                default:
                    context.VetoResponse = ErrorResponse.BadRequest("The trigger schedule type for the project trigger could not be determined.");
                    return;
            }

            // Skipped when validation above vetoed; the casts need trigger.Filter to be a
            // ScheduleTriggerFilter.
            if (context.VetoResponse != null)
                return;

            // The schedule fields are written only when the resource is a schedule resource and
            // the mapped model filter is a schedule filter. Any other combination is vetoed below.
            if (resource.Filter is ScheduledTriggerFilterResource scheduledTriggerFilterResource && trigger.Filter is ScheduleTriggerFilter)
            {
                ((ScheduleTriggerFilter)trigger.Filter).CronExpression = ScheduledTriggerFilterToCronExpressionConverter.GetCronExpression(scheduledTriggerFilterResource);
                ((ScheduleTriggerFilter)trigger.Filter).Timezone = scheduledTriggerFilterResource.Timezone;
                // The current time is moved into the schedule's timezone, so the cron expression
                // is read in local wall-clock time.
                var nowInCronScheduleTimezone = DateTime.UtcNow.ConvertToTimeZone(((ScheduleTriggerFilter)trigger.Filter).Timezone);
                // The next run is the next cron occurrence after local now, converted back to UTC.
                // Example: the timezone is ten hours ahead of UTC, the schedule fires daily at
                // 09:00, and it is 22:00 UTC. Local time is 08:00, the next occurrence is 09:00
                // local, and the stored value is 23:00 UTC that same day.
                var nextScheduledRun = DateTimeExtensions.ConvertFromTimeZoneToUtc(CronExpressionParser.Parse(((ScheduleTriggerFilter)trigger.Filter).CronExpression).GetNextOccurrence(nowInCronScheduleTimezone), ((ScheduleTriggerFilter)trigger.Filter).Timezone);
                ((ScheduleTriggerFilter)trigger.Filter).NextScheduledRun = nextScheduledRun;
            }
            else
            {
                // This is also reached when a schedule case broke because its resource class did
                // not match and trigger.Filter is not a schedule filter.
                context.VetoResponse = ErrorResponse.BadRequest("The trigger filter type for the project trigger could not be determined.");
            }
        }

        /// <summary>
        /// This method works the same way as the action version: a registered validator for the
        /// runtime resource class runs first, and a failure vetoes and skips mapping.
        /// </summary>
        void ValidateAndMap<TFilter>(ProjectTrigger trigger, object resource, ISpecialRuleContext context) where TFilter : TriggerFilter
        {
            var validator = ValidatorLocator.GetValidatorForType(resource.GetType());
            if (validator != null)
            {
                var result = validator.Validate(resource, context.NancyContext);

                if (!result.IsValid)
                {
                    context.VetoResponse = ErrorResponse.BadRequest(result);
                    return;
                }
            }

            // A stored filter of another class is replaced with a new TFilter. For example,
            // changing Daily to Cron builds a fresh CronScheduledTriggerFilter instead of copying
            // cron values onto a daily filter.
            if (trigger.Filter == null || trigger.Filter.GetType() != typeof(TFilter))
            {
                trigger.Filter = ResourceMapper.ApplyToNew<TFilter>(resource);
            }
            else
            {
                // When the class matches, the resource values are copied onto the existing filter
                // instance.
                ResourceMapper.ApplyToExisting(resource, trigger.Filter);
            }
        }
    }
}
