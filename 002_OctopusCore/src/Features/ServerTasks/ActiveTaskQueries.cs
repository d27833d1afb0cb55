/*
 * Counts server tasks by their reported state. It reads them through raw SQL mapped onto a keyless
 * entity, then narrows the rows in LINQ with a space partition filter or its negation. Both SQL
 * strings fold each task and its pending interruptions into one row and rewrite the state. A
 * Queued or Executing task with a pending interruption becomes Interrupted, and New becomes
 * Queued. The statistics methods count rows per rewritten state; the unblocked-queue method counts
 * concurrency tags among queued Deploy and RunbookRun tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;
using System.Linq.Expressions;

namespace Octopus.Core.Features.ServerTasks
{
    public static class ActiveTaskQueries
    {
        /// <summary>
        /// One result row: a reported state label and how many rows carried it.
        /// </summary>
        public class StatisticsQueryRow
        {
            public string State { get; set; }

            public int Counter { get; set; }
        }

        /// <summary>
        /// Row shape read back from the raw SQL, one row per task; State starts as an empty string
        /// rather than null.
        /// </summary>
        public class ActiveTasksStatistic : IMayHaveSpace, ICanBePersisted
        {
            public SpaceId SpaceId { get; set; }
            public string ConcurrencyTag { get; set; }
            public string Name { get; set; }
            public string State { get; set; } = string.Empty;
        }

        public class StatisticEntityTypeConfiguration : IEntityTypeConfiguration<ActiveTasksStatistic>
        {
            public void Configure(EntityTypeBuilder<ActiveTasksStatistic> builder)
            {
                // The rows come from a grouped query with no identity column, so the entity is
                // configured without a key.
                builder.HasNoKey();
            }
        }

        /// <summary>
        /// The left join can match a task to several pending interruptions. Grouping by
        /// ServerTask.Id together with I.TaskId, which is either that same Id or null, collapses
        /// them back to one row per task. Example: an Executing task with two pending interruptions
        /// yields one Interrupted row, not two.
        /// </summary>
        const string StatisticsQuery = @"
SELECT CASE
         WHEN I.TaskId IS NOT NULL AND [State] IN ( 'Queued', 'Executing' ) THEN 'Interrupted'
         WHEN [State] = 'New' THEN 'Queued'
         ELSE [State]
       END AS State,
	   ServerTask.SpaceId, ServerTask.ConcurrencyTag
FROM ServerTask
LEFT OUTER JOIN Interruption I ON I.TaskId = ServerTask.Id AND I.[Status] = 'Pending'
GROUP BY ServerTask.Id, ServerTask.State, I.TaskId, ServerTask.SpaceId, ServerTask.ConcurrencyTag";
        
        /// <summary>
        /// Same state rewrite and grouping as StatisticsQuery, with Name also selected and grouped
        /// so the unblocked-queue count can filter on task name.
        /// </summary>
        const string UnblockedTasksQuery = @"
SELECT CASE
         WHEN I.TaskId IS NOT NULL AND [State] IN ( 'Queued', 'Executing' ) THEN 'Interrupted'
         WHEN [State] = 'New' THEN 'Queued'
         ELSE [State]
       END AS State,
	   ServerTask.SpaceId, ServerTask.ConcurrencyTag, ServerTask.Name
FROM ServerTask
LEFT OUTER JOIN Interruption I ON I.TaskId = ServerTask.Id AND I.[Status] = 'Pending'
GROUP BY ServerTask.Id, ServerTask.State, I.TaskId, ServerTask.SpaceId, ServerTask.ConcurrencyTag, ServerTask.Name";

        /// <summary>
        /// Counts tasks inside the given spaces per rewritten state. Example: one Executing task
        /// with a pending interruption, one New task and one Queued task give Interrupted 1 and
        /// Queued 2.
        /// </summary>
        public static IEnumerable<StatisticsQueryRow> GetStatisticsForSpaces(IOctopusQueryExecutor queryExecutor, SpacePartitionsDefinition definition)
        {
            var filter = new SpacePartitionFilter<ServerTask>(definition);
            var spaceFilter = filter.FilterConditionExpression<ActiveTasksStatistic>();

            return queryExecutor.WithoutScoping()
                .QueryFromSql<ActiveTasksStatistic>($"{StatisticsQuery}")
                .Where(spaceFilter)
                .GroupBy(x => x.State)
                .Select(group => new StatisticsQueryRow
                {
                    Counter = group.Count(),
                    State = group.Key
                });
        }

        /// <summary>
        /// Same count as GetStatisticsForSpaces, but over the tasks the partition filter rejects.
        /// </summary>
        public static IEnumerable<StatisticsQueryRow> GetStatisticsForSpacesOtherThan(IOctopusQueryExecutor queryExecutor, SpacePartitionsDefinition definition)
        {
            var filter = new SpacePartitionFilter<ServerTask>(definition);
            var spaceFilter = filter.FilterConditionExpression<ActiveTasksStatistic>();

            return queryExecutor.WithoutScoping()
                .QueryFromSql<ActiveTasksStatistic>($"{StatisticsQuery}")
                .Where(Not(spaceFilter))
                .GroupBy(x => x.State)
                .Select(group => new StatisticsQueryRow
                {
                    Counter = group.Count(),
                    State = group.Key
                });
        }

        /// <summary>
        /// Counts distinct ConcurrencyTag groups, not tasks: queued Deploy tasks tagged A, A and B
        /// outside the spaces give 2. New tasks count here because the SQL rewrites them to Queued.
        /// Queued tasks with a pending interruption are left out because they read Interrupted.
        /// </summary>
        public static StatisticsQueryRow GetUnblockedQueueForSpacesOtherThan(IOctopusQueryExecutor queryExecutor, SpacePartitionsDefinition definition)
        {
            var filter = new SpacePartitionFilter<ServerTask>(definition);
            var spaceFilter = filter.FilterConditionExpression<ActiveTasksStatistic>();

            var counter = queryExecutor.WithoutScoping()
                .QueryFromSql<ActiveTasksStatistic>($"{UnblockedTasksQuery}")
                .Where(Not(spaceFilter))
                .Where(x => x.State == "Queued")
                .Where(x => x.Name == "Deploy" || x.Name == "RunbookRun")
                .GroupBy(x => x.ConcurrencyTag)
                .Count();

            return new StatisticsQueryRow
            {
                Counter = counter,
                State = "UnblockedTasksInQueue"
            };
        }

        /// <summary>
        /// Negates a predicate while keeping its original parameter. The negated body then still
        /// refers to a parameter the new lambda declares, which the query provider can translate.
        /// </summary>
        static Expression<Func<T, bool>> Not<T>(Expression<Func<T, bool>> expression)
        {
            var parameter = expression.Parameters[0];
            return Expression.Lambda<Func<T, bool>>(Expression.Not(expression.Body), parameter);
        }
    }
}
