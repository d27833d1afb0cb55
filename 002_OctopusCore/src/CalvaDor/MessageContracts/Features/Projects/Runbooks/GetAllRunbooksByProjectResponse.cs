using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// The runbooks that were listed, ordered by name; it may be empty.
/// </summary>
[MessageContract]
public class GetAllRunbooksByProjectResponse
{
    protected GetAllRunbooksByProjectResponse()
    {
    }

    public GetAllRunbooksByProjectResponse(RunbookResource[] runbooks)
    {
        Runbooks = runbooks;
    }

    [Required]
    public RunbookResource[] Runbooks { get; set; } = default!;
}
