/*
 * Lists runbook processes at GET runbookProcesses by sending the bound request to the mediator and
 * returning the ResourceCollection from the reply. The controller adds no filtering of its own;
 * any selection comes from the request and its handler.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.RunbookProcesses.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.RunbookProcesses
{
    public class GetRunbookProcessesController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
    {
        [HttpGet("runbookProcesses")]
        public async Task<ResourceCollection<RunbookProcessResource>> GetRunbookProcesses(GetRunbookProcessesRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetRunbookProcessesRequest, GetRunbookProcessesResponse>(request, cancellationToken);
            return response.RunbookProcesses;
        }
    }
}
