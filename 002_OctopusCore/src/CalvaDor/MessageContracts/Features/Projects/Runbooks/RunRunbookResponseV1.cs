using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// The runs that were created, one per environment (and tenant).
/// </summary>
[MessageContract]
public class RunRunbookResponseV1
{
    protected RunRunbookResponseV1()
    {
    }

    public RunRunbookResponseV1(RunbookRunResource[] runbookRuns)
    {
        RunbookRuns = runbookRuns;
    }

    [Required]
    public RunbookRunResource[] RunbookRuns { get; set; } = [];
}
