/*
 * Request for one runbook process identified by its id, its project and its space, all three
 * required. The name marks it as the variant for processes kept in the database rather than in
 * Git.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.RunbookProcesses.MessageContracts;

[MessageContract]
public class GetRunbookProcessByIdWithProjectIdInDatabaseRequest : IRequest<GetRunbookProcessByIdWithProjectIdInDatabaseRequest, GetRunbookProcessByIdWithProjectIdInDatabaseResponse>, ISpaceScoped
{
    protected GetRunbookProcessByIdWithProjectIdInDatabaseRequest() { }

    /// <summary>
    /// All three identifiers are set together here. The protected parameterless constructor cannot
    /// be called from outside the class hierarchy.
    /// </summary>
    public GetRunbookProcessByIdWithProjectIdInDatabaseRequest(RunbookProcessId id, ProjectId projectId, SpaceId spaceId)
    {
        Id = id;
        ProjectId = projectId;
        SpaceId = spaceId;
    }

    [Required]
    public RunbookProcessId Id { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }

    [Required]
    public SpaceId SpaceId { get; set; }
}
