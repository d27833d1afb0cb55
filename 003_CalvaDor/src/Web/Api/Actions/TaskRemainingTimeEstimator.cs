/*
 * Estimates how much longer a server task will run, as a short English phrase. It averages the
 * durations of up to five recent tasks that share this task's name and concurrency tag, then
 * subtracts the time this task has already taken, and returns null when there are no such tasks.
 */
using System;
using System.Linq;
using Nevermore;
using Octopus.Core;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class TaskRemainingTimeEstimator : ITaskRemainingTimeEstimator
    {
        private readonly IOctopusRelationalStore store;

        public TaskRemainingTimeEstimator(IOctopusRelationalStore store)
        {
            this.store = store;
        }

        public string EstimateTimeRemaining(ServerTask task)
        {
            using var txn = store.BeginTransaction(info: nameof(TaskRemainingTimeEstimator));

            // The separate null branch is needed because SQL equality never matches NULL, so
            // without it tasks with no concurrency tag would never find any peers.
            var priorTasks = txn.Query<ServerTask>()
                .Where($"(ConcurrencyTag = @tag OR (ConcurrencyTag is null and @tag is null)) and [State] in ('{TaskState.Executing}', '{TaskState.Success}') and [Name] = @name and [Id] <> @id") // find other tasks with the same tag and name as this one - get up to 5 of those order by QueueTime descending
                .Parameter("tag", task.ConcurrencyTag)
                .Parameter("name", task.Name)
                .Parameter("id", task.Id)
                .OrderByDescending("QueueTime")
                .ToList(0,5);

            //no prior tasks to use for estimate
            if (priorTasks.Count <= 0)
                return null;

            // For example, peer durations of 60, 90 and 120 seconds average to 90; if this task
            // has run for 30 seconds, 60 remain and the result is "should finish in" followed by a
            // friendly form of 60 seconds.
            var averageDuration = TimeSpan.FromSeconds(priorTasks.Average(t => t.GetDuration().TotalSeconds));
            averageDuration = averageDuration.Subtract(task.GetDuration());
            var seconds = averageDuration.TotalSeconds;
            
            // Anything within three seconds either way is treated as essentially done, so the
            // phrase never reports overruns or remaining times of a second or two.
            if (seconds > -3 && seconds < 3) return "should finish very soon";
            if (seconds < 0) return "should have finished " + Humanize.FriendlyDuration(TimeSpan.FromSeconds(Math.Abs(seconds))) + " ago";
            if (seconds > 0) return "should finish in " + Humanize.FriendlyDuration(TimeSpan.FromSeconds(Math.Abs(seconds)));

            return null;
        }
    }
}
