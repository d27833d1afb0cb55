/*
 * Carries one run back to the caller; the protected constructor serves serializers, and the public
 * one fills the required RunbookRun.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

/// <summary>
/// The runbook run that was asked for.
/// </summary>
[MessageContract]
public class GetRunbookRunByIdResponse
{
    protected GetRunbookRunByIdResponse()
    {
    }

    public GetRunbookRunByIdResponse(RunbookRunResource runbookRun)
    {
        RunbookRun = runbookRun;
    }

    [Required]
    public RunbookRunResource RunbookRun { get; set; } = default!;
}
