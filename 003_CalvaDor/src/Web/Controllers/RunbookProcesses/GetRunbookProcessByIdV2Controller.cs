/*
 * Does the same read as the non-V2 route, but under runbookProcesses/{id}/v2. It uses the V2
 * request and response contracts and returns a RunbookProcessV2Resource. The whole lookup is left
 * to whatever handles GetRunbookProcessByIdRequestV2 in the mediator.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.RunbookProcesses.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;

namespace CalvaDor.Web.Controllers.RunbookProcesses
{
    [ExperimentalApi]
    public class GetRunbookProcessByIdV2Controller(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
    {
        [HttpGet("runbookProcesses/{id}/v2")]
        public async Task<RunbookProcessV2Resource> GetRunbookProcessById(GetRunbookProcessByIdRequestV2 request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetRunbookProcessByIdRequestV2, GetRunbookProcessByIdResponseV2>(request, cancellationToken);
            return response.RunbookProcess;
        }
    }
}
