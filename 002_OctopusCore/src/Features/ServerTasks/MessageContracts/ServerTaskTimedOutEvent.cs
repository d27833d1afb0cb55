/*
 * Event carrying the Id of a server task that timed out; TaskId is read-only and set once by the
 * constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class ServerTaskTimedOutEvent : IEvent
    {
        public ServerTaskTimedOutEvent(ServerTaskId taskId)
        {
            TaskId = taskId;
        }

        [Required]
        public ServerTaskId TaskId { get; }
    }
}
