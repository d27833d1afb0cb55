/*
 * Event carrying the Id of a server task placed back in the queue; TaskId has only a getter, set
 * once by the constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class ServerTaskRequeuedEvent : IEvent
    {
        public ServerTaskRequeuedEvent(ServerTaskId taskId)
        {
            TaskId = taskId;
        }

        [Required]
        public ServerTaskId TaskId { get; }
    }
}
