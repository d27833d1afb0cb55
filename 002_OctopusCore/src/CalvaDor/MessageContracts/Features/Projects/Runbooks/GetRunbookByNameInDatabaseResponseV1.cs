using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// The runbook that carries the name asked for.
/// </summary>
[MessageContract]
public class GetRunbookByNameInDatabaseResponseV1
{
    protected GetRunbookByNameInDatabaseResponseV1()
    {
    }

    public GetRunbookByNameInDatabaseResponseV1(RunbookResource resource)
    {
        Resource = resource;
    }

    [Required]
    public RunbookResource Resource { get; set; } = default!;
}
