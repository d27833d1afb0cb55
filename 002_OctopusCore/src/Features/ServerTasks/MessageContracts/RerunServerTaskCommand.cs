/*
 * Command to rerun an existing server task, identified by Id and optionally scoped by SpaceId,
 * with a response that returns a TaskResource. Both types keep a protected parameterless
 * constructor beside a public one that sets their single value. Outside code must therefore supply
 * the Id or the resource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class RerunServerTaskCommand : ICommand<RerunServerTaskCommand, RerunServerTaskResponse>
    {
        protected RerunServerTaskCommand()
        {
        }

        public RerunServerTaskCommand(ServerTaskId id)
        {
            Id = id;
        }

        [Optional]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ServerTaskId Id { get; set; }
    }

    [MessageContract]
    public class RerunServerTaskResponse
    {
        protected RerunServerTaskResponse()
        {
        }

        public RerunServerTaskResponse(TaskResource resource)
        {
            Resource = resource;
        }

        [Required]
        public TaskResource Resource { get; set; }
    }
}
