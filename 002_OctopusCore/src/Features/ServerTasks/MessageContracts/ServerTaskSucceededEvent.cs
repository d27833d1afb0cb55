/*
 * Event carrying the Id of a server task that succeeded; TaskId has only a getter, so the
 * constructor fixes it.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class ServerTaskSucceededEvent : IEvent
    {
        public ServerTaskSucceededEvent(ServerTaskId taskId)
        {
            TaskId = taskId;
        }

        [Required]
        public ServerTaskId TaskId { get; }
    }
}
