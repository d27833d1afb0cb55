/*
 * Produces a task's completion text from its state and its optional completion time.
 */
using System;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Mapping.Mappings.ServerTaskMappings
{
    public static class TaskCompletionStatus
    {
        public static string Generate(DateTimeOffset? completedTime, TaskState taskState)
        {
            switch (taskState)
            {
                case TaskState.TimedOut:
                    return "Timed out";
                default:
                    // Timed-out tasks never reach this check; other tasks show the formatted
                    // completion time, or the state name followed by three dots when there is no
                    // time.
                    if (completedTime.HasValue)
                        return completedTime.NormalFormatDateAndTimeWithSecondsWithTimeZone();
                    return taskState + "...";
            }
        }
    }
}
