/*
 * Fetches a runbook process by id from the v2 route in a space and returns only the RunbookProcess
 * member of the mediator's response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.RunbookProcesses.Bff.MessageContracts;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.RunbookProcesses.Bff;

public class GetRunbookProcessByIdV2BffController : SpaceScopedBffController
{
    readonly IMediator mediator;
    
    public GetRunbookProcessByIdV2BffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The parentheses await the mediator first, then read RunbookProcess from the completed
    /// response.
    /// </summary>
    [HttpGet("runbookProcesses/{id}/v2")]
    public async Task<RunbookProcessResource> GetRunbookProcessByIdV2Bff(GetRunbookProcessByIdV2BffRequest request, CancellationToken cancellationToken)
        => (await mediator.Request(request, cancellationToken)).RunbookProcess;
}
