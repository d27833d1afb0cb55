/*
 * Refreshes deployment history by calling the UpdateDeploymentHistory stored procedure across all
 * spaces. Most runs request a quick pass, and a full pass runs once more than four hours have
 * passed since the last full one. That time is kept in a separate
 * UpdateDeploymentHistoryRefreshHistory instance, which persists across triggers.
 */
using System;
using System.Data;
using Nevermore;
using CommandParameterValues = Nevermore.CommandParameterValues;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;

namespace CalvaDor.Schedules
{
    public class UpdateDeploymentHistory : IScheduledTask
    {
        private readonly IOctopusRelationalStore relationalStore;
        private readonly UpdateDeploymentHistoryRefreshHistory refreshHistory;
        private readonly TimeSpan fullRefresh = TimeSpan.FromHours(4);

        public class UpdateDeploymentHistoryRefreshHistory
        {
            /// <summary>
            /// Starts at DateTime's default minimum, so the first trigger after creation always
            /// does a full refresh.
            /// </summary>
            private DateTime lastFullRefresh;

            public void UpdateLastRefreshedTime(DateTime refreshTime)
            {
                lastFullRefresh = refreshTime;
            }

            public DateTime LastRefreshTime()
            {
                return lastFullRefresh;
            }
        }

        public UpdateDeploymentHistory(IOctopusRelationalStore relationalStore, UpdateDeploymentHistoryRefreshHistory refreshHistory)
        {
            this.relationalStore = relationalStore;
            this.refreshHistory = refreshHistory;
        }

        public void Trigger()
        {
            using (var transaction = relationalStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "UpdateDeploymentHistory"))
            {
                // The procedure gets @quick = 0 for a full refresh and 1 for a quick one.
                var param = new CommandParameterValues {{"@quick", ShouldPerformFullRefresh() ? 0 : 1}};

                param.CommandType = CommandType.StoredProcedure;

                // Runs with all permissions across all space partitions so no user or space
                // restriction limits the procedure; the scalar it returns is not used.
                transaction.AsUserWithAllPermissions().ForSpaceContext(SpacePartitionsDefinition.AllPartitions()).ExecuteScalar<int>("UpdateDeploymentHistory", param);
                transaction.Commit();
            }
        }

        private bool ShouldPerformFullRefresh()
        {
            var now = DateTime.UtcNow;

            var elapsedTime = now.Subtract(refreshHistory.LastRefreshTime());

            // The comparison is strict: exactly four hours since the last full refresh still gives
            // a quick pass.
            var shouldPerformFullRefresh = elapsedTime > fullRefresh;

            // The time is recorded before the procedure runs, so a full refresh that then fails
            // still postpones the next full one by four hours.
            if (shouldPerformFullRefresh)
                refreshHistory.UpdateLastRefreshedTime(now);

            return shouldPerformFullRefresh;
        }
    }
}
