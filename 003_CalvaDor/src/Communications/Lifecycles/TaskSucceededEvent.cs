using CalvaDor.MessageContracts;

namespace CalvaDor.Communications.Lifecycles
{
    /// <summary>
    /// The older task-succeeded event, carrying the task id as a plain string.
    /// </summary>
    public class TaskSucceededEvent : IEvent
    {
        public TaskSucceededEvent(string taskId)
        {
            TaskId = taskId;
        }

        public string TaskId { get; private set; }
    }
}
