using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace CalvaDor.Orchestration.TaskQueue
{
    public partial class TaskQueueLimiter
    {
        /// <summary>
        /// Queued tasks due to start before the given time, highest weight first, then the earliest
        /// queue time. A task pinned to another node is left out unless the built-in worker is
        /// disabled, in which case a pin no longer ties a task to its node.
        /// </summary>
        static IQueryable<ServerTask> GetTasksToExecuteQuery(IRawRelationalTransaction transaction,
            bool builtInServerTaskShouldRun,
            DateTimeOffset startBefore,
            string nodeId)
        {
            return transaction.DbContext.Set<ServerTask>()
                .Where(st => st.State == ServerTaskState.Queued
                             && st.QueueTime <= startBefore
                             && (builtInServerTaskShouldRun || st.ServerNodeId == null || st.ServerNodeId == nodeId))
                .OrderByDescending(st => st.Weight)
                .ThenBy(st => st.QueueTime);
        }
    }

    /// <summary>
    /// Counts the tasks running (executing or cancelling) across the whole cluster.
    /// </summary>
    class NumberOfTasksRunningOnClusterSqlStatement
    {
        readonly ILogger logger;

        public NumberOfTasksRunningOnClusterSqlStatement(ILogger logger)
        {
            this.logger = logger;
        }

        public FormattableString GetSqlStatement()
        {
            FormattableString sql = $"SELECT COUNT(*) AS [Value] FROM [ServerTask] WHERE [State] IN ('Executing', 'Cancelling')";
            logger.Verbose("Counting the tasks running on the cluster with {Sql}", sql.Format);
            return sql;
        }
    }

    /// <summary>
    /// Counts the tasks running (executing or cancelling) on one node; the node id is a parameter.
    /// </summary>
    class NumberOfTasksRunningOnNodeSqlStatement
    {
        readonly ILogger logger;
        readonly string nodeId;

        public NumberOfTasksRunningOnNodeSqlStatement(ILogger logger, string nodeId)
        {
            this.logger = logger;
            this.nodeId = nodeId;
        }

        public FormattableString GetSqlStatement()
        {
            FormattableString sql = $"SELECT COUNT(*) AS [Value] FROM [ServerTask] WHERE [State] IN ('Executing', 'Cancelling') AND [ServerNodeId] = {nodeId}";
            logger.Verbose("Counting the tasks running on node {Node} with {Sql}", nodeId, sql.Format);
            return sql;
        }
    }

    static class TaskQueueTransactionExtensionMethods
    {
        /// <summary>
        /// Runs a statement that returns one row with one column named Value, inside the
        /// transaction; the interpolated values are sent as parameters.
        /// </summary>
        public static async Task<T> ScalarAsync<T>(this IRawRelationalTransaction transaction, FormattableString sql, CancellationToken cancellationToken)
        {
            var rows = await transaction.DbContext.Database.SqlQuery<T>(sql).ToListAsync(cancellationToken);
            return rows.Single();
        }
    }
}
