/*
 * Defines the message pair for cancelling a server task. The command carries the task's typed
 * identifier and an optional space, and the response returns the task resource. The protected
 * parameterless constructors allow creation without arguments, while the public constructors set
 * the required member.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class CancelServerTaskCommand : ICommand<CancelServerTaskCommand, CancelServerTaskResponse>
    {
        protected CancelServerTaskCommand()
        {
        }

        public CancelServerTaskCommand(ServerTaskId id)
        {
            Id = id;
        }

        [Optional]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ServerTaskId Id { get; set; }
    }

    [MessageContract]
    public class CancelServerTaskResponse
    {
        protected CancelServerTaskResponse()
        {
        }

        public CancelServerTaskResponse(TaskResource resource)
        {
            Resource = resource;
        }

        [Required]
        public TaskResource Resource { get; set; }
    }
}
