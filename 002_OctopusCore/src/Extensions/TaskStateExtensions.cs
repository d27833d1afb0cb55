/*
 * Classifies task states. Completed means any state except Executing, Queued or Cancelling; active
 * means only Executing or Queued, so Cancelling is neither.
 */
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Core.Resources;

namespace Octopus.Core.Extensions
{
    public static class TaskStateExtensions
    {
        public static bool IsCompleted(this TaskState state)
        {
            return state != TaskState.Executing && state != TaskState.Queued && state != TaskState.Cancelling;
        }

        public static bool IsActive(this TaskState state)
        {
            return state == TaskState.Executing || state == TaskState.Queued;
        }
    }
}
