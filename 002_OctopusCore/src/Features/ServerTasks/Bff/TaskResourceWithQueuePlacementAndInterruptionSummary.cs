/*
 * Pairs a task resource with its place in the queue and an optional list of interruption
 * summaries.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.ServerTasks.Bff
{
    public class TaskResourceWithQueuePlacementAndInterruptionSummary(TaskResource task,
                                                                       long queuePlacement,
                                                                       List<InterruptionResponsibilitySummary> interruptionSummaries = null)
    {
        public TaskResource Task { get; } = task;
        public long QueuePlacement { get; } = queuePlacement;
        /// <summary>
        /// Null unless supplied at construction; unlike Task and QueuePlacement, it can be replaced
        /// later.
        /// </summary>
        public List<InterruptionResponsibilitySummary> InterruptionSummaries { get; set; } = interruptionSummaries;
    }
}
