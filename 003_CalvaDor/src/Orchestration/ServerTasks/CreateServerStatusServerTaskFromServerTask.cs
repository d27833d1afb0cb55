/*
 * Maps server task records into status models and sets whether each task has a pending
 * interruption, checked in the Interruption table through the raw SQL executor. Create handles one
 * task with a parameterised existence query. CreateMany reads all the source tasks first, then
 * loads every pending interruption's task id in one query and looks each task up in that set,
 * rather than querying per task. Both methods share the private field-by-field copy, so a field
 * added to the model must be added there for both paths.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Orchestration.ServerTasks;

public class CreateServerStatusServerTaskFromServerTask(IRawSqlQueryExecutor rawSqlQueryExecutor) : ICreateServerStatusServerTaskFromServerTask
{
    public async Task<ServerStatusServerTask> Create(ServerTask source, CancellationToken cancellationToken)
    {
        var model = CreateServerStatusServerTask(source);

        // The pending status is written into the SQL text as the enum's name, while the task id
        // goes in as a parameter; a null id is sent as an empty string, which matches no row.
        await rawSqlQueryExecutor.ExecuteReaderAsync(
            $"SELECT 1 FROM [Interruption] WHERE " +
            $"[{nameof(Interruption.TaskId)}] = @taskId AND " +
            $"[{nameof(Interruption.Status)}] = '{InterruptionStatus.Pending}'",
            cancellationToken,
            reader =>
            {
                // One row is enough, so the reader is advanced once; with no rows the flag keeps
                // its default.
                if (reader.Read())
                {
                    model.HasPendingInterruptions = true;
                }
            },
            new Dictionary<string, object> { { "taskId", source.Id ?? string.Empty } });

        return model;
    }

    public async IAsyncEnumerable<ServerStatusServerTask> CreateMany(IAsyncEnumerable<ServerTask> sources, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The whole source sequence is read before any query runs, so nothing is yielded until
        // every task has been mapped.
        var sourceTasks = await sources.ToListAsync(cancellationToken);
        var taskIdsWithPendingInterruptionsMap = new HashSet<string>();
        // This query has no task filter, so the set holds the ids of pending interruptions for all
        // tasks, not only the requested ones.
        await rawSqlQueryExecutor.ExecuteReaderAsync(
            $"SELECT [{nameof(Interruption.TaskId)}] FROM [Interruption] WHERE " +
            $"[{nameof(Interruption.Status)}] = '{InterruptionStatus.Pending}'",
            cancellationToken,
            reader =>
            {
                while (reader.Read())
                {
                    taskIdsWithPendingInterruptionsMap.Add(reader.GetString(0));
                }
            });

        var models = new List<ServerStatusServerTask>();
        foreach (var source in sourceTasks)
        {
            var mappedServerTask = CreateServerStatusServerTask(source);
            // HashSet lookups are constant time, so this stays linear in the task count; a null id
            // returns false instead of throwing.
            mappedServerTask.HasPendingInterruptions = taskIdsWithPendingInterruptionsMap.Contains(source.Id);
            models.Add(mappedServerTask);
        }

        // Yielding starts only after the list is complete, and the output keeps the input order.
        foreach (var model in models)
        {
            yield return model;
        }
    }

    private static ServerStatusServerTask CreateServerStatusServerTask(ServerTask source)
    {
        return new ServerStatusServerTask
        {
            Id = source.Id,
            Name = source.Name,
            Arguments = source.Arguments,
            Description = source.Description,
            QueueTime = source.QueueTime,
            QueueTimeExpiry = source.QueueTimeExpiry,
            ExecutionTimeExpiry = source.ExecutionTimeExpiry,
            StartTime = source.StartTime,
            CompletedTime = source.CompletedTime,
            ErrorMessage = source.ErrorMessage,
            State = source.State,
            BusinessProcessState = source.BusinessProcessState,
            HasWarningsOrErrors = source.HasWarningsOrErrors,
            ServerVersion = source.ServerVersion,
            ServerNodeId = source.ServerNodeId,
            LogDifferentiationToken = source.LogDifferentiationToken,
            AdditionalDescription = source.AdditionalDescription,
            DurationSeconds = source.DurationSeconds,
            ChildTaskCount = source.ChildTaskCount,
            SpaceId = source.SpaceId,
            LastUpdatedTime = source.LastUpdatedTime,
            QueueTimeExpiryDateTimeOffset = source.QueueTimeExpiryDateTimeOffset,
            ProjectId = source.ProjectId,
            EnvironmentId = source.EnvironmentId,
            TenantId = source.TenantId,
            RunbookId = source.RunbookId,
            CanRerun = source.CanRerun,
            ParentServerTaskId = source.ParentServerTaskId,
            ConcurrencyTag = source.ConcurrencyTag,
            LastModified = source.LastModified,
            DataVersion = source.DataVersion
        };
    }
}
