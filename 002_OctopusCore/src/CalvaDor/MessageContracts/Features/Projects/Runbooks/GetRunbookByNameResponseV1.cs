using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// The runbook that carries the name asked for.
/// </summary>
[MessageContract]
public class GetRunbookByNameResponseV1
{
    protected GetRunbookByNameResponseV1()
    {
    }

    public GetRunbookByNameResponseV1(RunbookResource resource)
    {
        Resource = resource;
    }

    [Required]
    public RunbookResource Resource { get; set; } = default!;
}
