/*
 * Contracts for fetching one server task by a string identifier, optionally scoped to a space,
 * with the response wrapping the task resource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class GetServerTaskByIdRequest : IRequest<GetServerTaskByIdRequest, GetServerTaskByIdResponse>
    {
        [Optional]
        public SpaceId SpaceId { get; set; }

        [Required]
        public string Id { get; set; }
    }

    [MessageContract]
    public class GetServerTaskByIdResponse
    {
        /// <summary>
        /// This is the response's only constructor, so every instance is given its task resource at
        /// creation.
        /// </summary>
        public GetServerTaskByIdResponse(TaskResource serverTask)
        {
            ServerTask = serverTask;
        }

        [Required]
        public TaskResource ServerTask { get; set; }
    }
}
