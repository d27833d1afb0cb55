/*
 * Message asking for one runbook process by its id within a space, answered with a V1 resource.
 * Both values are marked required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.RunbookProcesses.MessageContracts;

[MessageContract]
public class GetRunbookProcessByIdRequest : IRequest<GetRunbookProcessByIdRequest, GetRunbookProcessByIdResponse>, ISpaceScoped
{
    /// <summary>
    /// Because the parameterless constructor is protected, outside code has to use the constructor
    /// that sets both the id and the space.
    /// </summary>
    protected GetRunbookProcessByIdRequest() { }
    public GetRunbookProcessByIdRequest(RunbookProcessId id, SpaceId spaceId)
    {
        Id = id;
        SpaceId = spaceId;
    }

    [Required]
    public RunbookProcessId Id { get; set; }

    [Required]
    public SpaceId SpaceId { get; set; }
}
