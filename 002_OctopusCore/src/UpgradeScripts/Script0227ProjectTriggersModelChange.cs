using System;
using System.Collections.Generic;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using Octopus.Core.UpgradeScripts.Helpers.ScheduledTriggerFilters;
using Octopus.Core.Util;

namespace Octopus.Core.UpgradeScripts
{
    /// <summary>
    /// Rewrites scheduled triggers so daily and days-per-week filters hold their start time outside
    /// the cron expression, and resets scheduling state.
    /// </summary>
    public class Script0227ProjectTriggersModelChange : DbCommandExecutorUpgradeScript
    {
        private static readonly JsonSerializerSettings JsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            log.LogInformation("Moving StartTime from scheduled project triggers from CRON expression");

            foreach (var trigger in FetchScheduledProjectTriggers(commandExecutor))
            {
                log.LogInformation($"Processing {trigger.Id}");

                // Map to late binding type reference
                trigger.Json = ProjectTriggersModelTransformHelperForScript0227.MapJsonTypeToUpgradeModel(trigger.Json);

                // Deserialize to upgrade model class
                var projectTrigger = JsonConvert.DeserializeObject<ProjectTrigger>(trigger.Json, JsonSettings);

                // Populate proper trigger filter model
                if (projectTrigger.Filter is DailyScheduledTriggerFilter dailyScheduledTriggerFilter)
                {
                    // Move start time off CRON expression
                    projectTrigger.Filter =
                        ProjectTriggersModelTransformHelperForScript0227.ConvertDailyScheduledTriggerFilterToNewModel(
                            dailyScheduledTriggerFilter
                        );
                }

                // Runs after the daily check; the daily conversion is assumed not to yield a
                // days-per-week filter, so at most one conversion applies.
                if (projectTrigger.Filter is DaysPerWeekScheduledTriggerFilter daysPerWeekScheduledTriggerFilter)
                {
                    // Move start time off CRON expression
                    projectTrigger.Filter =
                        ProjectTriggersModelTransformHelperForScript0227.ConvertDaysPerWeekScheduledTriggerFilterToNewModel(
                            daysPerWeekScheduledTriggerFilter
                        );
                }

                // The LastRun field is required to be populated to schedule the next job,
                // so we need to work our the last 'scheduled' time from the CRON expression
                // and offset. This is used to work out the date/time of the next trigger.
                projectTrigger.Filter.LastRun = GetPreviousOccurence(projectTrigger.Filter);

                // NextScheduledRun is nullable, and typically when it's set, there is a trigger job scheduled
                // in the job scheduling service. These jobs will be stale because this upgrade script did not
                // go through the regular update process, which is what schedules the trigger job.
                // So clear the date here, and the worker end (ScheduledTriggerCheckJob) will pick it up and schedule a new trigger job.
                projectTrigger.Filter.NextScheduledRun = null;

                // Serialize model back to JSON
                var upgradedTriggerJson = JsonConvert.SerializeObject(projectTrigger, JsonSettings);

                // Map back to reference type
                upgradedTriggerJson = ProjectTriggersModelTransformHelperForScript0227.MapJsonTypeFromUpgradeModel(upgradedTriggerJson);

                // Goes through the overridable UpdateJson, so a subclass can capture writes
                // instead of touching the database.
                UpdateJson(commandExecutor, "ProjectTrigger", trigger.Id, upgradedTriggerJson);
            }
        }

        protected virtual void UpdateJson(IDbCommandExecutor commandExecutor, string table, string id, string json)
        {
            commandExecutor.UpdateJson(table, id, json);
        }

        /// <summary>
        /// Virtual so the rows can be supplied without a database; only rows with TriggerType
        /// 'Scheduled' are read.
        /// </summary>
        protected virtual IEnumerable<DataRecord> FetchScheduledProjectTriggers(IDbCommandExecutor commandExecutor)
        {
            return commandExecutor.Stream(
                "SELECT [Id], [Name], [JSON] FROM dbo.[ProjectTrigger] WHERE TriggerType = 'Scheduled'", row => new DataRecord
                {
                    Id = (string)row[0],
                    Name = (string)row[1],
                    Json = (string)row[2]
                }
            );
        }

        /// <summary>
        /// Json is non-nullable while Id and Name may be null; the script relies on Id being set
        /// when it writes.
        /// </summary>
        public class DataRecord
        {
            public string? Id { get; set; }
            public string? Name { get; set; }
            public string Json { get; set; }
        }

        /// <summary>
        /// Finds the cron occurrence just before the stored next run, worked out in the trigger's
        /// time zone and returned in UTC.
        /// </summary>
        private static DateTime GetPreviousOccurence(ScheduleTriggerFilter scheduleTriggerFilter)
        {
            var cron = CronExpressionParser.Parse(scheduleTriggerFilter.CronExpression);
            // With no NextScheduledRun, or no earlier occurrence, LastRun becomes
            // DateTime.MinValue rather than a guessed time.
            return scheduleTriggerFilter.NextScheduledRun == null
                ? DateTime.MinValue
                : cron
                        .GetPreviousOccurrenceInSpecifiedTimeZone(
                            scheduleTriggerFilter.NextScheduledRun.Value,
                            scheduleTriggerFilter.Timezone
                        )
                        ?.ConvertFromTimeZoneToUtc(scheduleTriggerFilter.Timezone)
                    ?? DateTime.MinValue;
        }
    }
}
