/*
 * Converts stored project trigger models into API resource objects. MapTriggerFilter and
 * MapTriggerAction switch on the model's FilterType or ActionType tag and hand the object to a
 * type-specific builder that copies fields one by one, while MapToTriggerType derives a coarse
 * trigger category from a resource's filter type. The class holds no state. An unrecognised tag
 * makes the filter and action mappers throw NotImplementedException rather than return a partial
 * resource.
 */
using System;
using System.Linq;
using CalvaDor.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;
using Octopus.Data;
using CalvaDor.Extensibility.HostServices.Mapping;
using Octopus.Shared.Util;

namespace CalvaDor.Web
{
    public static class ProjectTriggerMapping
    {
        /// <summary>
        /// Groups filter types into two categories. A machine filter yields AutoDeploy, and each of
        /// the four schedule-style filters (daily, days per month, days per week, cron) yields
        /// Scheduled. Any other filter type gives null, so callers must handle a missing category.
        /// </summary>
        public static string MapToTriggerType(ProjectTriggerResource projectTriggerResource)
        {
            switch (projectTriggerResource.Filter.FilterType)
            {
                case TriggerFilterType.MachineFilter:
                    return ProjectTrigger.TriggerTypes.AutoDeploy;
                case TriggerFilterType.ScheduleTriggerFilter:
                case TriggerFilterType.DaysPerMonthTriggerFilter:
                case TriggerFilterType.DaysPerWeekTriggerFilter:
                case TriggerFilterType.CronTriggerFilter:
                    return ProjectTrigger.TriggerTypes.Scheduled;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Dispatches on the FilterType tag, not on the runtime class. The `as` casts assume the
        /// object is the class that matches its tag; on a mismatch the helper receives null and
        /// fails when it reads a property.
        /// </summary>
        public static TriggerFilterResource MapTriggerFilter(TriggerFilter filter)
        {
            switch (filter.FilterType)
            {
                case TriggerFilterType.MachineFilter:
                    return MapMachineFilter(filter as MachineFilter);
                case TriggerFilterType.ScheduleTriggerFilter:
                    return MapDailyProjectTrigger(filter as DailyScheduledTriggerFilter);
                case TriggerFilterType.DaysPerWeekTriggerFilter:
                    return MapDaysPerWeekProjectTrigger(filter as DaysPerWeekScheduledTriggerFilter);
                case TriggerFilterType.DaysPerMonthTriggerFilter:
                    return MapDaysPerMonthProjectTrigger(filter as DaysPerMonthScheduledTriggerFilter);
                case TriggerFilterType.CronTriggerFilter:
                    return MapCronProjectTrigger(filter as CronScheduledTriggerFilter);
                default:
                    throw new NotImplementedException($"The filter {filter.FilterType} is not available through the API");
            }
        }

        /// <summary>
        /// Unlike MapTriggerFilter, each case checks the runtime class with a type pattern. If the
        /// ActionType tag and the class disagree, the case breaks out and reaches the same
        /// NotImplementedException as an unknown type.
        /// </summary>
        public static TriggerActionResource MapTriggerAction(TriggerAction action, ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            switch (action.ActionType)
            {
                case TriggerActionType.DeployLatestRelease:
                    // Each stored tenant tag is passed through GetCanonicalTagNameFromTagId, and
                    // NotNull is applied to the results before they fill a new
                    // ReferenceCollection. Channel, environments, variables and tenant ids are
                    // copied across unchanged.
                    if (action is DeployLatestReleaseAction deployLatest)
                        return new DeployLatestReleaseActionResource
                        {
                            ChannelId = deployLatest.ChannelId,
                            SourceEnvironmentId = deployLatest.SourceEnvironmentId,
                            DestinationEnvironmentId = deployLatest.DestinationEnvironmentId,
                            Variables = deployLatest.Variables,
                            TenantIds = deployLatest.TenantIds,
                            TenantTags = new ReferenceCollection(deployLatest.TenantTags
                                .Select(canonicalTagNameMapper.GetCanonicalTagNameFromTagId)
                                .NotNull())
                        };
                    // Reached only when the action's class isn't DeployLatestReleaseAction;
                    // control leaves the switch and hits the exception below.
                    break;
                case TriggerActionType.DeployNewRelease:
                    if (action is DeployNewReleaseAction deployNew)
                        return new DeployNewReleaseActionResource
                        {
                            ChannelId = deployNew.ChannelId,
                            EnvironmentId = deployNew.EnvironmentId,
                            Variables = deployNew.Variables,
                            TenantIds = deployNew.TenantIds,
                            TenantTags = new ReferenceCollection(deployNew.TenantTags
                                .Select(canonicalTagNameMapper.GetCanonicalTagNameFromTagId)
                                .NotNull())
                        };
                    break;
                case TriggerActionType.AutoDeploy:
                    // Auto-deploy actions carry only the redeploy flag; no channel, environment or
                    // tenant data is mapped for them.
                    if (action is AutoDeployAction autoDeploy)
                        return new AutoDeployActionResource
                        {
                            ShouldRedeployWhenMachineHasBeenDeployedTo = autoDeploy.ShouldRedeployWhenMachineHasBeenDeployedTo
                        };
                    break;
            }

            throw new NotImplementedException($"The action {action.ActionType} is not available through the API");
        }

        /// <summary>
        /// Event categories and groups become strings via ToString, while environment ids and roles
        /// are copied as they are. Each value goes into the resource's existing collection through
        /// ReplaceAll rather than by assigning a new collection.
        /// </summary>
        public static MachineFilterResource MapMachineFilter(MachineFilter machineFilter)
        {
            var res = new MachineFilterResource();
            res.EventCategories.ReplaceAll(machineFilter.EventCategories.Select(f => f.ToString()));
            res.EventGroups.ReplaceAll(machineFilter.EventGroups.Select(f => f.ToString()));
            res.EnvironmentIds.ReplaceAll(machineFilter.EnvironmentIds);
            res.Roles.ReplaceAll(machineFilter.Roles);
            return res;
        }

        /// <summary>
        /// Cron schedules are sent as the raw expression plus its timezone; the expression is
        /// passed through here without being parsed or checked.
        /// </summary>
        static CronScheduledTriggerFilterResource MapCronProjectTrigger(CronScheduledTriggerFilter cronTriggerSchedule)
        {
            var cronScheduledTriggerFilterResource = new CronScheduledTriggerFilterResource
            {
                CronExpression = cronTriggerSchedule.CronExpression,
                Timezone = cronTriggerSchedule.Timezone
            };
            return cronScheduledTriggerFilterResource;
        }

        /// <summary>
        /// Copies start time, run type, timezone and the hour, minute and plain interval values
        /// field for field; no value is converted or checked.
        /// </summary>
        static DailyScheduledTriggerFilterResource MapDailyProjectTrigger(
            DailyScheduledTriggerFilter dailyDeploymentSchedule)
        {
            var deploymentScheduleResource = new DailyScheduledTriggerFilterResource
            {
                StartTime = dailyDeploymentSchedule.StartTime,
                RunType = dailyDeploymentSchedule.RunType,
                Timezone = dailyDeploymentSchedule.Timezone,
                HourInterval = dailyDeploymentSchedule.HourInterval,
                MinuteInterval = dailyDeploymentSchedule.MinuteInterval,
                Interval = dailyDeploymentSchedule.Interval
            };
            return deploymentScheduleResource;
        }

        /// <summary>
        /// Carries the same schedule fields as the daily mapping, plus one flag per weekday from
        /// Sunday through Saturday, each copied individually.
        /// </summary>
        static DaysPerWeekScheduledTriggerFilterResource MapDaysPerWeekProjectTrigger(
            DaysPerWeekScheduledTriggerFilter daysPerWeekDeploymentSchedule)
        {
            var daysPerWeekDeploymentScheduleResource = new DaysPerWeekScheduledTriggerFilterResource
            {
                StartTime = daysPerWeekDeploymentSchedule.StartTime,
                RunType = daysPerWeekDeploymentSchedule.RunType,
                Timezone = daysPerWeekDeploymentSchedule.Timezone,
                HourInterval = daysPerWeekDeploymentSchedule.HourInterval,
                MinuteInterval = daysPerWeekDeploymentSchedule.MinuteInterval,
                Interval = daysPerWeekDeploymentSchedule.Interval,
                Sunday = daysPerWeekDeploymentSchedule.Sunday,
                Monday = daysPerWeekDeploymentSchedule.Monday,
                Tuesday = daysPerWeekDeploymentSchedule.Tuesday,
                Wednesday = daysPerWeekDeploymentSchedule.Wednesday,
                Thursday = daysPerWeekDeploymentSchedule.Thursday,
                Friday = daysPerWeekDeploymentSchedule.Friday,
                Saturday = daysPerWeekDeploymentSchedule.Saturday
            };
            return daysPerWeekDeploymentScheduleResource;
        }

        /// <summary>
        /// Monthly schedules carry no run type or interval fields. Instead DateOfMonth,
        /// DayNumberOfMonth, DayOfWeek and MonthlyScheduleType are copied, alongside start time and
        /// timezone.
        /// </summary>
        static DaysPerMonthScheduledTriggerFilterResource MapDaysPerMonthProjectTrigger(
            DaysPerMonthScheduledTriggerFilter daysPerMonthDeploymentSchedule)
        {
            var daysPerMonthDeploymentScheduleResource = new DaysPerMonthScheduledTriggerFilterResource
            {
                StartTime = daysPerMonthDeploymentSchedule.StartTime,
                Timezone = daysPerMonthDeploymentSchedule.Timezone,
                DateOfMonth = daysPerMonthDeploymentSchedule.DateOfMonth,
                DayNumberOfMonth = daysPerMonthDeploymentSchedule.DayNumberOfMonth,
                DayOfWeek = daysPerMonthDeploymentSchedule.DayOfWeek,
                MonthlyScheduleType = daysPerMonthDeploymentSchedule.MonthlyScheduleType
            };
            return daysPerMonthDeploymentScheduleResource;
        }
    }
}
