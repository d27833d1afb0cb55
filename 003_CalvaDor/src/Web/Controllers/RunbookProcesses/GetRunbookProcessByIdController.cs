/*
 * Serves GET runbookProcesses/{id}. It passes the bound request to the mediator's Request call and
 * returns only the RunbookProcess from the reply. The controller holds no state beyond the
 * injected mediator.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.RunbookProcesses.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.RunbookProcesses
{
    public class GetRunbookProcessByIdController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
    {
        [HttpGet("runbookProcesses/{id}")]
        public async Task<RunbookProcessResource> GetRunbookProcessById(GetRunbookProcessByIdRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetRunbookProcessByIdRequest, GetRunbookProcessByIdResponse>(request, cancellationToken);
            return response.RunbookProcess;
        }
    }
}
