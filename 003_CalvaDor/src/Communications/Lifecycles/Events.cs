/*
 * Event messages that each carry one deployment, task or release id; DeploymentId and ReleaseId
 * can be reassigned after construction, while TaskId is set only by its constructor.
 */
using Pipefish;

namespace CalvaDor.Communications.Lifecycles
{
    public class DeploymentApprovalChangedEvent : IMessage
    {
        public DeploymentApprovalChangedEvent(string deploymentId)
        {
            DeploymentId = deploymentId;
        }

        public string DeploymentId { get; set; }
    }

    public class TaskSucceededEvent : IMessage
    {
        public TaskSucceededEvent(string taskId)
        {
            TaskId = taskId;
        }

        public string TaskId { get; private set; }
    }

    public class ReleaseCreatedEvent : IMessage
    {
        public ReleaseCreatedEvent(string releaseId)
        {
            ReleaseId = releaseId;
        }

        public string ReleaseId { get; set; }
    }
}
