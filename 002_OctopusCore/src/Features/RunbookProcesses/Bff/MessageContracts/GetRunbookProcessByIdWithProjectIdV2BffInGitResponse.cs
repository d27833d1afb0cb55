/*
 * Response from the git-path read, holding the mapped runbook process resource, which is marked
 * required.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.RunbookProcesses.Bff.MessageContracts;

public class GetRunbookProcessByIdWithProjectIdV2BffInGitResponse : IResponse
{
    protected GetRunbookProcessByIdWithProjectIdV2BffInGitResponse() { }

    public GetRunbookProcessByIdWithProjectIdV2BffInGitResponse(RunbookProcessResource runbookProcess) => RunbookProcess = runbookProcess;
    
    [Required]
    public RunbookProcessResource RunbookProcess { get; set; }
}
