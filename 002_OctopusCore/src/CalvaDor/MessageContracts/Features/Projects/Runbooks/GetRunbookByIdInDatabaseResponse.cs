/*
 * Carries the RunbookResource found by a database lookup.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// The runbook that was asked for.
/// </summary>
[MessageContract]
public class GetRunbookByIdInDatabaseResponse
{
    protected GetRunbookByIdInDatabaseResponse()
    {
    }

    public GetRunbookByIdInDatabaseResponse(RunbookResource runbook)
    {
        Runbook = runbook;
    }

    /// <summary>
    /// Null until assigned when the protected constructor is used.
    /// </summary>
    [Required]
    public RunbookResource Runbook { get; set; } = default!;
}
