/*
 * Response from the database-path read, holding the mapped runbook process resource, which is
 * marked required.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.RunbookProcesses.Bff.MessageContracts;

public class GetRunbookProcessByIdWithProjectIdV2BffInDatabaseResponse : IResponse
{
    protected GetRunbookProcessByIdWithProjectIdV2BffInDatabaseResponse() { }

    public GetRunbookProcessByIdWithProjectIdV2BffInDatabaseResponse(RunbookProcessResource runbookProcess) => RunbookProcess = runbookProcess;
    
    [Required]
    public RunbookProcessResource RunbookProcess { get; set; }
}
