using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;

/// <summary>
/// The runbook process that was asked for, in the v2 resource shape.
/// </summary>
[MessageContract]
public class GetRunbookProcessByIdWithProjectIdInDatabaseResponseV2
{
    protected GetRunbookProcessByIdWithProjectIdInDatabaseResponseV2()
    {
    }

    public GetRunbookProcessByIdWithProjectIdInDatabaseResponseV2(RunbookProcessV2Resource runbookProcess)
    {
        RunbookProcess = runbookProcess;
    }

    [Required]
    public RunbookProcessV2Resource RunbookProcess { get; set; } = default!;
}
