using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// The runs that were created, one per entry of the command's Runs.
/// </summary>
[MessageContract]
public class RunGitRunbookResponse
{
    protected RunGitRunbookResponse()
    {
    }

    public RunGitRunbookResponse(RunbookRunResource[] resources)
    {
        Resources = resources;
    }

    [Required]
    public RunbookRunResource[] Resources { get; set; } = [];
}
