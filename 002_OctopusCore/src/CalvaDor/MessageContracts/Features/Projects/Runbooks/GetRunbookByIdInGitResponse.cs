using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// The runbook that was asked for, as it stands at the Git reference.
/// </summary>
[MessageContract]
public class GetRunbookByIdInGitResponse
{
    protected GetRunbookByIdInGitResponse()
    {
    }

    public GetRunbookByIdInGitResponse(RunbookResource runbook)
    {
        Runbook = runbook;
    }

    [Required]
    public RunbookResource Runbook { get; set; } = default!;
}
