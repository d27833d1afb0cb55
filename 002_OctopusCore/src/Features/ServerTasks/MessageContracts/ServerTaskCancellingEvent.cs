/*
 * Event carrying the Id of a server task that is being cancelled, as distinct from the cancelled
 * event; the constructor sets TaskId once.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class ServerTaskCancellingEvent : IEvent
    {
        public ServerTaskCancellingEvent(ServerTaskId taskId)
        {
            TaskId = taskId;
        }

        [Required]
        public ServerTaskId TaskId { get; }
    }
}
