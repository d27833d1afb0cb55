using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// The page of runbooks, with the total and the links to the pages beside it.
/// </summary>
[MessageContract]
public class GetRunbooksResponse
{
    protected GetRunbooksResponse()
    {
    }

    public GetRunbooksResponse(ResourceCollection<RunbookResource> runbooks)
    {
        Runbooks = runbooks;
    }

    [Required]
    public ResourceCollection<RunbookResource> Runbooks { get; set; } = default!;
}
