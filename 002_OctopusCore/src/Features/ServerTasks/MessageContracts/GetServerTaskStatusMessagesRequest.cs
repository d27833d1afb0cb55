/*
 * Request and response pair for fetching the status messages of one server task. The request names
 * the task by Id, with SpaceId optional, and IRequest ties it to
 * GetServerTaskStatusMessagesResponse as its reply. The response has no parameterless constructor,
 * so it is always built from a message array.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class GetServerTaskStatusMessagesRequest : IRequest<GetServerTaskStatusMessagesRequest, GetServerTaskStatusMessagesResponse>
    {
        [Optional]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ServerTaskId Id { get; set; }
    }

    [MessageContract]
    public class GetServerTaskStatusMessagesResponse
    {
        public GetServerTaskStatusMessagesResponse(Octopus.Core.Resources.Tasks.ServerTaskStatusMessageResource[] messages)
        {
            Messages = messages;
        }

        [Required]
        public Octopus.Core.Resources.Tasks.ServerTaskStatusMessageResource[] Messages { get; set; }
    }
}
