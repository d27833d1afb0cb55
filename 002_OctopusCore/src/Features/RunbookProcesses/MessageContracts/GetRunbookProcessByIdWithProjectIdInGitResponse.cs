/*
 * Response returning a single runbook process in the V1 resource shape for the lookup made at a
 * Git reference.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.RunbookProcesses.MessageContracts;

[MessageContract]
public class GetRunbookProcessByIdWithProjectIdInGitResponse
{
    protected GetRunbookProcessByIdWithProjectIdInGitResponse() { }
    public GetRunbookProcessByIdWithProjectIdInGitResponse(RunbookProcessResource runbookProcess)
    {
        RunbookProcess = runbookProcess;
    }

    [Required]
    public RunbookProcessResource RunbookProcess { get; set; }
}
