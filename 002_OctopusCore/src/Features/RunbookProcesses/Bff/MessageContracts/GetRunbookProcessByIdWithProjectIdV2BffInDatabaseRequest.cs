/*
 * Request message for reading a database-stored runbook process through its project. The handler
 * loads the project named here and rejects the request if that project's runbooks are kept in git.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.RunbookProcesses.Bff.MessageContracts;

public class GetRunbookProcessByIdWithProjectIdV2BffInDatabaseRequest : IRequest<GetRunbookProcessByIdWithProjectIdV2BffInDatabaseRequest, GetRunbookProcessByIdWithProjectIdV2BffInDatabaseResponse>,
    IRequestMessageContract
{
    protected GetRunbookProcessByIdWithProjectIdV2BffInDatabaseRequest() { }

    public GetRunbookProcessByIdWithProjectIdV2BffInDatabaseRequest(
        RunbookProcessId id,
        ProjectId projectId,
        SpaceId spaceId)
    {
        Id = id;
        ProjectId = projectId;
        SpaceId = spaceId;
    }

    [Required]
    public RunbookProcessId Id { get; set; }
    
    /// <summary>
    /// The handler compares this with the stored process's project and answers not found when they
    /// differ.
    /// </summary>
    [Required]
    public ProjectId ProjectId { get; set; }

    [Required]
    public SpaceId SpaceId { get; set; }
}
