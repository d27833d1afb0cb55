/*
 * Request for one runbook process by id within a space, answered with the V2 resource. It is
 * marked experimental, and both fields are required.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Attributes;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.RunbookProcesses.MessageContracts;

/// <summary>
/// Represents a request for GetRunbookProcessByIdV2
/// </summary>
[MessageContract]
[Experimental]
public class GetRunbookProcessByIdRequestV2 : IRequest<GetRunbookProcessByIdRequestV2, GetRunbookProcessByIdResponseV2>, ISpaceScoped
{
    /// <summary>
    /// Because it is protected, callers must supply both identifiers through the public
    /// constructor.
    /// </summary>
    protected GetRunbookProcessByIdRequestV2() { }
    public GetRunbookProcessByIdRequestV2(RunbookProcessId id, SpaceId spaceId)
    {
        Id = id;
        SpaceId = spaceId;
    }

    [Required]
    public RunbookProcessId Id { get; set; }

    [Required]
    public SpaceId SpaceId { get; set; }
}
