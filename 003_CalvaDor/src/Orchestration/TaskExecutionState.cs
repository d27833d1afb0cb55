/*
 * Pairs a task ID with the actor that handles it.
 */
#region

using Pipefish.Core;

#endregion

namespace CalvaDor.Orchestration
{
    public class TaskExecutionState
    {
        public string TaskId { get; set; }
        public ActorId TaskHandlerId { get; set; }
    }
}
