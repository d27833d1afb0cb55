using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// The page of runbooks read from the Git reference.
/// </summary>
[MessageContract]
public class GetRunbooksForProjectInGitResponse
{
    protected GetRunbooksForProjectInGitResponse()
    {
    }

    public GetRunbooksForProjectInGitResponse(ResourceCollection<RunbookResource> runbooks)
    {
        Runbooks = runbooks;
    }

    [Required]
    public ResourceCollection<RunbookResource> Runbooks { get; set; } = default!;
}
