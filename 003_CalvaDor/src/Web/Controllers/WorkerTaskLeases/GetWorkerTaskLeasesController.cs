/*
 * Serves GET workertaskleases under the space-scoped API routes by passing the bound request
 * straight to the mediator and returning its response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.WorkerTaskLeases.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.WorkerTaskLeases;

public class GetWorkerTaskLeasesController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetWorkerTaskLeasesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("workertaskleases")]
    public async Task<GetWorkerTaskLeasesResponse> GetWorkerTaskLeases(
        GetWorkerTaskLeasesRequest request, CancellationToken cancellationToken)
    {
        // The HTTP request's cancellation token is passed on so the handler can stop when the
        // client goes away.
        return await mediator.Request<GetWorkerTaskLeasesRequest, GetWorkerTaskLeasesResponse>(request,
            cancellationToken);
    }
}
