/*
 * Event carrying the Id of a server task that has started; TaskId is read-only and set by the
 * constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class ServerTaskStartedEvent : IEvent
    {
        public ServerTaskStartedEvent(ServerTaskId taskId)
        {
            TaskId = taskId;
        }

        [Required]
        public ServerTaskId TaskId { get; }
    }
}
