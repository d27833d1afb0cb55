/*
 * Response that carries the runbook process resource returned for a
 * GetRunbookProcessByIdV2BffRequest. The resource is marked required.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.RunbookProcesses.Bff.MessageContracts;

public class GetRunbookProcessByIdV2BffResponse : IResponse
{
    protected GetRunbookProcessByIdV2BffResponse() { }

    public GetRunbookProcessByIdV2BffResponse(RunbookProcessResource runbookProcess) => RunbookProcess = runbookProcess;
    
    [Required]
    public RunbookProcessResource RunbookProcess { get; set; }
}
