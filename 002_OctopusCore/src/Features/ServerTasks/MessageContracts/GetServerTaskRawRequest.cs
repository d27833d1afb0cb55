/*
 * Request contract asking for the raw contents of one server task. The task id is required and the
 * space id may be left unset; the answer is a GetServerTaskRawResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ServerTasks.MessageContracts;

public class GetServerTaskRawRequest : IRequest<GetServerTaskRawRequest, GetServerTaskRawResponse>
{
    protected GetServerTaskRawRequest()
    {
    }

    /// <summary>
    /// Runs the protected parameterless constructor first, then sets the required id.
    /// </summary>
    public GetServerTaskRawRequest(ServerTaskId id) : this()
    {
        Id = id;
    }

    [Required] public ServerTaskId Id { get; set; }

    [OptionalAttribute]
    public SpaceId SpaceId { get; set; }
}
