/*
 * Calculates remaining queue durations from a task cap and the queued tasks, and returns void.
 */
using System.Collections.Generic;
using NodaTime;

namespace CalvaDor.Orchestration.TaskQueue;

public interface IRemainingQueueDurationCalculator
{
    void Calculate(
        int taskCap,
        IReadOnlyCollection<RemainingQueueDurationCalculator.QueuedServerTask> tasks);
}
