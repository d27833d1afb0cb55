/*
 * Request message for reading a runbook process by id within a space, with no project id or git
 * ref. It is answered with a GetRunbookProcessByIdV2BffResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.RunbookProcesses.Bff.MessageContracts;

public class GetRunbookProcessByIdV2BffRequest : IRequest<GetRunbookProcessByIdV2BffRequest, GetRunbookProcessByIdV2BffResponse>, IRequestMessageContract
{
    /// <summary>
    /// Protected parameterless constructor; callers build the request through the two-argument one.
    /// </summary>
    protected GetRunbookProcessByIdV2BffRequest() { }

    public GetRunbookProcessByIdV2BffRequest(RunbookProcessId id, SpaceId spaceId)
    {
        Id = id;
        SpaceId = spaceId;
    }

    [Required]
    public RunbookProcessId Id { get; set; }

    [Required]
    public SpaceId SpaceId { get; set; }
}
