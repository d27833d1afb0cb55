/*
 * Marks interruptions of server tasks as submitted and keeps each owning task's
 * pending-interruptions flag in step with the store. CancelLinkedInterruptions submits every
 * pending interruption of one task. For each submitted interruption, UpdateTask recomputes the
 * task's flag and UpdateLinkedInterruptions follows the linked ids recursively. Every read and
 * write goes through the executor passed in, and nothing here commits.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.ServerTasks;

namespace CalvaDor.Web.Api.Actions
{
    public class InsecureTaskInterruptionActions
    {
        public void UpdateLinkedInterruptions(Interruption interruption, IQueryExecutor queryExecutor)
        {
            // An interruption with no links ends the recursion here, without issuing a query.
            if (!interruption.LinkedInterruptionIds.Any())
                return;

            foreach (var linkedInterruption in queryExecutor.Query<Interruption>().Where("Id", ArraySqlOperand.In, interruption.LinkedInterruptionIds).ToList())
            {
                if (linkedInterruption.IsPending)
                {
                    linkedInterruption.Submit();
                    // The flag is recomputed before this interruption's own update is written,
                    // which is why UpdateTask leaves its Id out of the count.
                    UpdateTask(linkedInterruption, queryExecutor);
                    UpdateLinkedInterruptions(linkedInterruption, queryExecutor);
                    queryExecutor.Update(linkedInterruption);
                }
            }
        }

        public void UpdateTask(Interruption interruption, IQueryExecutor queryExecutor)
        {
            // Counts the task's other pending interruptions, leaving this one out by Id. Example:
            // if the task has one other pending interruption, the count is 1 and the flag stays
            // true; if it has none, the flag becomes false.
            var hasPendingInterruptions = queryExecutor
                .Query<Interruption>()
                .Where("[TaskId] = @taskId AND [Id] <> @id AND [Status] = 'Pending'")
                .Parameter("taskId", interruption.TaskId)
                .Parameter("id", interruption.Id)
                .Count() > 0;

            var task = queryExecutor.LoadRequired<ServerTask>(interruption.TaskId);
            task.HasPendingInterruptions = hasPendingInterruptions;
            queryExecutor.Update(task);         
        }

        public void CancelLinkedInterruptions(string taskId, IQueryExecutor transaction)
        {
            var interruptions = transaction
                .Query<Interruption>()
                .Where("[TaskId] = @taskId AND [Status] = 'Pending'")
                .Parameter("taskId", taskId)
                .ToList();

            foreach (var interruption in interruptions)
            {
                interruption.Submit();
                UpdateTask(interruption, transaction);
                UpdateLinkedInterruptions(interruption, transaction);
                transaction.Update(interruption);
            }
        }
    }
}
