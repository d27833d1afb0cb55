/*
 * Command asking that a server task be moved to a given TaskState, with a required reason, and
 * answered by ModifyServerTaskStateResponse. The public constructor sets Id, State and Reason but
 * leaves SpaceId unset, so a caller scoping the command to a space sets it afterwards through its
 * setter.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class ModifyServerTaskStateCommand : ICommand<ModifyServerTaskStateCommand, ModifyServerTaskStateResponse>
    {
        protected ModifyServerTaskStateCommand()
        {
        }

        public ModifyServerTaskStateCommand(ServerTaskId id, TaskState state, string reason)
        {
            Id = id;
            State = state;
            Reason = reason;
        }

        [Optional]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ServerTaskId Id { get; set; }

        [Required]
        public TaskState State { get; set; }

        [Required]
        public string Reason { get; set; }
    }
}
