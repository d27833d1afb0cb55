using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// The runbooks of the project that were listed, ordered by name; it may be empty.
/// </summary>
[MessageContract]
public class GetAllRunbooksByProjectResponseV2
{
    protected GetAllRunbooksByProjectResponseV2()
    {
    }

    public GetAllRunbooksByProjectResponseV2(RunbookResource[] runbooks)
    {
        Runbooks = runbooks;
    }

    [Required]
    public RunbookResource[] Runbooks { get; set; } = default!;
}
