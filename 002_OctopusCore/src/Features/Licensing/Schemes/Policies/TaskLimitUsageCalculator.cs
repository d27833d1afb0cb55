/*
 * Counts running server tasks for a task limit with one SQL batch that first checks whether the
 * task table has a parent-task column. If it does, a running task counts only when it has no
 * incomplete child task. If it does not, the batch falls back to counting running tasks whose JSON
 * shows no child tasks.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

public class TaskLimitUsageCalculator : ITaskLimitUsageCalculator
{
    static readonly string ServerTaskTableName = TableName.For<ServerTask>();
    static readonly string TaskRunningStates = $"'{ServerTaskState.Executing}','{ServerTaskState.Cancelling}'";
    /// <summary>
    /// Single quotes are doubled because these states end up inside the string literal passed to
    /// EXEC.
    /// </summary>
    static readonly string TaskRunningStatesEscaped = TaskRunningStates.Replace("'", "''");
    /// <summary>
    /// Quotes are doubled here when the string is built, for the same EXEC literal, so each state
    /// is wrapped as ''state''.
    /// </summary>
    static readonly string TaskIncompleteStatesEscaped = string.Join(',', ServerTaskStates.Incomplete.Select(x => $"''{x}''"));

    // Only count top level tasks
    static readonly string RunningTasksCount = 
        $"""
         SELECT COUNT(*) 
         FROM {ServerTaskTableName}
         WHERE [{nameof(ServerTask.State)}] IN ({TaskRunningStates})
         AND (JSON NOT LIKE '%"ChildTaskCount"%' or JSON like '%"ChildTaskCount":0%')
         """;

    /// <summary>
    /// The query that names the parent column sits inside EXEC, so it is only parsed when the
    /// column-exists check has passed.
    /// </summary>
    static readonly string RunningTasksCountWithParentServerTaskId =
        $"""

         IF EXISTS (SELECT 1 FROM sys.columns where [name] = '{nameof(ServerTask.ParentServerTaskId)}' AND object_id = object_id('{ServerTaskTableName}'))
         BEGIN
             EXEC ('SELECT COUNT(*)
             FROM {ServerTaskTableName} parentTable
             WHERE [{nameof(ServerTask.State)}] IN ({TaskRunningStatesEscaped})
             AND NOT EXISTS (
                 SELECT 1
                 FROM {ServerTaskTableName} childTable
                 WHERE childTable.{nameof(ServerTask.ParentServerTaskId)} = parentTable.{nameof(ServerTask.Id)}
                 AND childTable.{nameof(ServerTask.State)} IN ({TaskIncompleteStatesEscaped}))')
         END
         ELSE
         BEGIN
             {RunningTasksCount}
         END
         """;

    readonly IRawSqlQueryExecutor queryExecutor;

    public TaskLimitUsageCalculator(IRawSqlQueryExecutor queryExecutor)
    {
        this.queryExecutor = queryExecutor;
    }

    public int GetUsage()
    {
        return queryExecutor.ExecuteScalar<int>(RunningTasksCountWithParentServerTaskId);
    }
    
    public async Task<int> GetUsageAsync(CancellationToken cancellationToken)
    {
        return await queryExecutor.ExecuteScalarAsync<int>(RunningTasksCountWithParentServerTaskId, cancellationToken);
    }
}
