/*
 * Event carrying the Id of a newly created server task and, optionally, its space. Unlike the
 * other task events, its properties are init-only and it has a protected parameterless
 * constructor. This lets them be set in an object initializer too.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class ServerTaskCreatedEvent : IEvent
    {
        protected ServerTaskCreatedEvent()
        {
        }

        public ServerTaskCreatedEvent(ServerTaskId taskId, SpaceId spaceId)
        {
            TaskId = taskId;
            SpaceId = spaceId;
        }

        [Required]
        public ServerTaskId TaskId { get; init; }

        [Optional]
        public SpaceId SpaceId { get; init; }
    }
}
