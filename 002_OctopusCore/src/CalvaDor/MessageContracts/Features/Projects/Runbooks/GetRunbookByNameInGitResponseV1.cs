using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// The one runbook at the Git reference that carries the name asked for.
/// </summary>
[MessageContract]
public class GetRunbookByNameInGitResponseV1
{
    protected GetRunbookByNameInGitResponseV1()
    {
    }

    public GetRunbookByNameInGitResponseV1(RunbookResource resource)
    {
        Resource = resource;
    }

    [Required]
    public RunbookResource Resource { get; set; } = default!;
}
