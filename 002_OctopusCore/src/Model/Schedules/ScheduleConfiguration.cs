/*
 * Singleton configuration document that keeps scheduler bookkeeping: the last processed event id
 * for automatic deployments, and a map of next run times keyed by job name. Both values live in a
 * JsonData object and are exposed as NotMapped properties. A caller can compute the
 * retention-policy job's next run with CalculateNextRunTimeForRetentionPolicyJob and then store it
 * with ScheduleNextRunForRetentionPolicyJob.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;

namespace Octopus.Core.Model.Schedules
{
    public class ScheduleConfiguration : ConfigurationDocument
    {
        /// <summary>
        /// Every instance passes this id to the base class, so all instances share one document id.
        /// </summary>
        public static string SingletonId = "scheduleconfiguration";

        public ScheduleConfiguration() : base(SingletonId)
        {
        }

        JsonData Json { get; } = new JsonData();

        [NotMapped]
        public long? AutoDeployLastProcessedEventAutoId
        {
            get => Json.AutoDeployLastProcessedEventAutoId;
            set => Json.AutoDeployLastProcessedEventAutoId = value;
        }

        [NotMapped]
        public Dictionary<string, DateTimeOffset> ClusterJobsNextRun
        {
            get => Json.ClusterJobsNextRun;
            set => Json.ClusterJobsNextRun = value;
        }

        public void ScheduleNextRunForRetentionPolicyJob(DateTimeOffset nextRunTime)
        {
            // Adds or overwrites the entry under this fixed job key and leaves other jobs' entries
            // untouched.
            ClusterJobsNextRun["QueueApplyRetentionPolicyTasksJob"] = nextRunTime;
        }

        public static DateTimeOffset CalculateNextRunTimeForRetentionPolicyJob(string cronExpression, INextRunTimeCalculator nextRunTimeCalculator)
        {
            // Passes the cron expression and this job's schedule offset to the calculator, then
            // converts the result to a DateTimeOffset.
            return nextRunTimeCalculator
                .GetNextBasedOnUtcCronWithScheduleOffset(cronExpression, NextRunTimeCalculator
                    .Offset
                    .QueueApplyRetentionPolicyTasksJob)
                .ToDateTimeOffset();
        }

        public sealed class JsonData : IDeepCloneable<JsonData>
        {
            public long? AutoDeployLastProcessedEventAutoId { get; set; }

            public Dictionary<string, DateTimeOffset> ClusterJobsNextRun { get; set; } = new Dictionary<string, DateTimeOffset>();

            public JsonData DeepClone()
            {
                // The dictionary is copied, so the clone and the source don't share entries.
                return new JsonData
                {
                    AutoDeployLastProcessedEventAutoId = AutoDeployLastProcessedEventAutoId,
                    ClusterJobsNextRun = new Dictionary<string, DateTimeOffset>(ClusterJobsNextRun),
                };
            }
        }
    }
}
