/*
 * Counts recurring deployment freezes across all space partitions, both in total and split by
 * schedule type. Every freeze is loaded into memory once. Five filters then run over that list:
 * one for any recurring schedule, and one each for the daily, weekly, monthly and annual types.
 * The results are returned as one dictionary whose per-type keys are the base key with a dot
 * suffix.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentFreezes;
using Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.DeploymentFreezes.RecurringSchedules;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class RecurringDeploymentFreezesCountCollector : ISystemTelemetryCollectionCollector
    {
        readonly IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezesDocumentStore;

        public RecurringDeploymentFreezesCountCollector(IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezesDocumentStore)
        {
            this.deploymentFreezesDocumentStore = deploymentFreezesDocumentStore;
        }

        public string TelemetryKey => "recurringdeploymentfreezes";
        /// <summary>
        /// Derived keys such as "recurringdeploymentfreezes.daily" keep the per-type counts grouped
        /// under the base key's name.
        /// </summary>
        public string DailyScheduleTelemetryKey => TelemetryKey + ".daily";
        public string WeeklyScheduleTelemetryKey => TelemetryKey + ".weekly";
        public string MonthlyScheduleTelemetryKey => TelemetryKey + ".monthly";
        public string AnnuallyScheduleTelemetryKey => TelemetryKey + ".annually";

        public async Task<Dictionary<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // The query is materialized with ToList, so the five counts below enumerate the same
            // snapshot instead of querying the store five times.
            var allFreezes = deploymentFreezesDocumentStore.ForAllSpacePartitions().Query().ToList();
            
            return new Dictionary<string, object>
            {
                { TelemetryKey, allFreezes.Where((d) => d.RecurringSchedule != null).Count() },
                { DailyScheduleTelemetryKey, allFreezes.Where(f => IsScheduleType(f.RecurringSchedule, RecurringScheduleType.Daily)).Count() },
                { WeeklyScheduleTelemetryKey, allFreezes.Where(f => IsScheduleType(f.RecurringSchedule, RecurringScheduleType.Weekly)).Count() },
                { MonthlyScheduleTelemetryKey, allFreezes.Where(f => IsScheduleType(f.RecurringSchedule, RecurringScheduleType.Monthly)).Count() },
                { AnnuallyScheduleTelemetryKey, allFreezes.Where(f => IsScheduleType(f.RecurringSchedule, RecurringScheduleType.Annually)).Count() },
            };
        }

        /// <summary>
        /// Null-aware check: a freeze with no schedule returns false instead of throwing on the
        /// Type access.
        /// </summary>
        static bool IsScheduleType(RecurringSchedule recurringSchedule, RecurringScheduleType type)
        {
            return recurringSchedule != null && recurringSchedule.Type == type;
        }
    }
}
