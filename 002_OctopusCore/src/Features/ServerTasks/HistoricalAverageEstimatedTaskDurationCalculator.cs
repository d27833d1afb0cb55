using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.ServerTasks
{
    /// <summary>
    /// Estimates a task's duration as the mean of the last five successful runs with the same name
    /// and concurrency tag.
    /// </summary>
    public class HistoricalAverageEstimatedTaskDurationCalculator : IEstimatedTaskDurationCalculator
    {
        readonly IDocumentStore<ServerTask, string> serverTasks;

        public HistoricalAverageEstimatedTaskDurationCalculator(IDocumentStore<ServerTask, string> serverTasks)
        {
            this.serverTasks = serverTasks;
        }

        public async Task<TimeSpan> Calculate(ServerTask task, CancellationToken cancellationToken)
        {
            // Create task to comply with method signature
            await Task.CompletedTask;

            // Runs as the system so the estimate does not change with the caller's permissions.
            var completedSuccessfully = serverTasks.AsSystemRunner("Calculation is across all tasks, not just the ones the user has access to")
                                                   .Query()
                                                   .Where(t => t.ConcurrencyTag == task.ConcurrencyTag)
                                                   .Where(t => t.State == ServerTaskState.Success)
                                                   .Where(t => t.Name == task.Name) // We only care about this type of task
                                                   .Where(t => t.Id != task.Id) // We don't want to include this task
                                                   .Where(t => t.DurationSeconds > 0); // Filter out weird cases of <0 duration

            // Example: recent durations 30, 60 and 90 seconds give 60 seconds; with no earlier run
            // the result is TimeSpan.Zero.
            return TimeSpan.FromSeconds(completedSuccessfully.OrderByDescending(t => t.CompletedTime)
                                                             .Take(5) // 5 => Arbitrary number to prevent unbounded lookups
                                                             .Select(t => t.DurationSeconds)
                                                             .DefaultIfEmpty(0) // If there are no other tasks; then the duration is 0
                                                             .Average());
        }
    }
}
