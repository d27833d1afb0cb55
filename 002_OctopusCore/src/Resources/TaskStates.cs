/*
 * Groups server task states into fixed lists for membership checks. Completed is
 * CompletedUnsuccessfully plus Success, and Running is Incomplete without Queued.
 */
using TaskState = Octopus.Core.Model.ServerTasks.ServerTaskState;
using System.Collections.Generic;

namespace Octopus.Core.Resources
{
    public class TaskStates
    {
        public static IReadOnlyList<TaskState> CompletedUnsuccessfully = new[] {TaskState.Failed, TaskState.TimedOut, TaskState.Canceled};
        public static IReadOnlyList<TaskState> Completed = new[] {TaskState.Success, TaskState.Failed, TaskState.TimedOut, TaskState.Canceled};
        public static IReadOnlyList<TaskState> Incomplete = new[] {TaskState.Queued, TaskState.Executing, TaskState.Cancelling};
        public static IReadOnlyList<TaskState> Running = new[] {TaskState.Executing, TaskState.Cancelling};
    }
}
