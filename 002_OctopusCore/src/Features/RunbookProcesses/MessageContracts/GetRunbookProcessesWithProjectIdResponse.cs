/*
 * Response holding the paginated V1 runbook process collection, copied directly from the
 * space-wide list response by the project-id handler.
 */
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.RunbookProcesses.MessageContracts;

[MessageContract]
public class GetRunbookProcessesWithProjectIdResponse
{
    protected GetRunbookProcessesWithProjectIdResponse() { }

    public GetRunbookProcessesWithProjectIdResponse(ResourceCollection<RunbookProcessResource> runbookProcesses)
    {
        RunbookProcesses = runbookProcesses;
    }

    [Required]
    public ResourceCollection<RunbookProcessResource> RunbookProcesses { get; set; }
}
