using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// The page of runbooks, with links to the pages beside it.
/// </summary>
[MessageContract]
public class GetRunbooksForProjectInDatabaseResponse
{
    protected GetRunbooksForProjectInDatabaseResponse()
    {
    }

    public GetRunbooksForProjectInDatabaseResponse(ResourceCollection<RunbookResource> runbooks)
    {
        Runbooks = runbooks;
    }

    [Required]
    public ResourceCollection<RunbookResource> Runbooks { get; set; } = default!;
}
