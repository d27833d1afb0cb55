/*
 * Estimates how long each queued server task will wait before it starts, by simulating taskCap
 * parallel slots. Tasks already due go first in their given order, then future tasks by queue
 * time. Each task takes the least-loaded slot, gets that slot's load (or its delay until its queue
 * time, if larger) as its wait, and adds its own duration to the slot. Tasks without a positive
 * duration count as the average of the positive ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Time;


namespace CalvaDor.Orchestration.TaskQueue
{
    public class RemainingQueueDurationCalculator : IRemainingQueueDurationCalculator
    {
        readonly IClock clock;

        public RemainingQueueDurationCalculator(IClock clock)
        {
            this.clock = clock;
        }

        public class QueuedServerTask
        {
            public QueuedServerTask(ServerTaskId id, int remainingDurationInSeconds, DateTimeOffset queueTime)
            {
                Id = id;
                QueueTime = queueTime;
                RemainingDurationInSeconds = remainingDurationInSeconds;
            }

            public ServerTaskId Id { get; }
            public DateTimeOffset QueueTime { get; }
            public int RemainingDurationInSeconds { get; }
            public int RemainingQueueTimeInSeconds { get; set; }
        }

        public void Calculate(int taskCap, IReadOnlyCollection<QueuedServerTask> tasks)
        {
            var defaultDuration = CalculateDefaultDuration(tasks);

            // These slots are used to determine the position in queue of each task, and their estimated remaining queue time.
            // They hold the amount of time each task slot has allocated tasks.
            // Each slot starts at 0.
            var taskSlots = new LinkedList<int>(new int[taskCap]);

            var now = clock.GetUtcTime();

            var startedTasksOrFutureTasks = tasks.Where(t => t.QueueTime <= now)
                .Concat(tasks.Where(t => t.QueueTime > now).OrderBy(t => t.QueueTime));

            foreach (var task in startedTasksOrFutureTasks)
            {
                var slot = taskSlots.First;

                // The list is only empty when taskCap is zero, and then no task gets its
                // RemainingQueueTimeInSeconds set.
                if (slot == null)
                    break;

                var nextSlot = slot.Next;
                taskSlots.RemoveFirst();

                // For a due task the time difference is zero or negative, so the slot load wins.
                task.RemainingQueueTimeInSeconds = Math.Max(slot.Value, (int)task.QueueTime.Subtract(clock.GetUtcTime()).TotalSeconds);

                // Example: cap 2 and due durations 60, 0, 30 give a default of 45, waits of 0, 0
                // and 45, and final slot loads of 60 and 75.
                slot.Value = slot.Value + (task.RemainingDurationInSeconds > 0 ? task.RemainingDurationInSeconds : defaultDuration);

                OrderList(nextSlot, slot, taskSlots);
            }
        }

        static int CalculateDefaultDuration(IReadOnlyCollection<QueuedServerTask> tasks)
        {
            var tasksArray = tasks.Where(t => t.RemainingDurationInSeconds > 0).ToArray();

            return tasksArray.None() ? 0 : (int)tasksArray.Average(t => t.RemainingDurationInSeconds);
        }

        /// <summary>
        /// Reinserts the grown slot before the first later node whose load is equal or higher, else
        /// at the end, which keeps the list ascending.
        /// </summary>
        static void OrderList(LinkedListNode<int>? next, LinkedListNode<int> slot, LinkedList<int> taskSlots)
        {
            while (next != null)
            {
                if (next.Value >= slot.Value)
                {
                    taskSlots.AddBefore(next, slot);
                    return;
                }

                next = next.Next;
            }

            taskSlots.AddLast(slot);
        }
    }
}
