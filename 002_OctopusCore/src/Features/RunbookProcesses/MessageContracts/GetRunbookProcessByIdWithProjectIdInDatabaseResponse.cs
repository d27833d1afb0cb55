/*
 * Response returning a single runbook process in the V1 resource shape for the database-backed
 * lookup by id and project.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.RunbookProcesses.MessageContracts;

[MessageContract]
public class GetRunbookProcessByIdWithProjectIdInDatabaseResponse
{
    protected GetRunbookProcessByIdWithProjectIdInDatabaseResponse() { }
    public GetRunbookProcessByIdWithProjectIdInDatabaseResponse(RunbookProcessResource runbookProcess)
    {
        RunbookProcess = runbookProcess;
    }

    [Required]
    public RunbookProcessResource RunbookProcess { get; set; }
}
