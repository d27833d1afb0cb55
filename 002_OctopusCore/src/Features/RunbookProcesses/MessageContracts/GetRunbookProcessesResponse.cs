/*
 * Response carrying a page of runbook processes as a ResourceCollection of V1 resources, built by
 * the list handler together with its paging links.
 */
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.RunbookProcesses.MessageContracts;

[MessageContract]
public class GetRunbookProcessesResponse
{
    protected GetRunbookProcessesResponse() : base() { }

    public GetRunbookProcessesResponse(ResourceCollection<RunbookProcessResource> runbookProcesses)
    {
        RunbookProcesses = runbookProcesses;
    }

    [Required]
    public ResourceCollection<RunbookProcessResource> RunbookProcesses { get; set; }
}
