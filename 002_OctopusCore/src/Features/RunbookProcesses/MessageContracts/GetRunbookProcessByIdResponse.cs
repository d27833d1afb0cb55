/*
 * Carries one runbook process as a V1 resource back from a lookup by id. The resource is marked
 * required.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.RunbookProcesses.MessageContracts;

[MessageContract]
public class GetRunbookProcessByIdResponse
{
    protected GetRunbookProcessByIdResponse() { }
    public GetRunbookProcessByIdResponse(RunbookProcessResource runbookProcess)
    {
        RunbookProcess = runbookProcess;
    }

    [Required]
    public RunbookProcessResource RunbookProcess { get; set; }
}
