/*
 * Serves GET workertoolslatestimages at system scope, hidden from API documentation, by asking the
 * mediator for the latest images and returning only their key-value pairs rather than the whole
 * response object.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.WorkerToolsLatestImages.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.WorkerToolsLatestImages;

[ApiExplorerSettings(IgnoreApi = true)]
public class GetWorkerToolsLatestImagesController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetWorkerToolsLatestImagesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("workertoolslatestimages")]
    public async Task<IReadOnlyCollection<KeyValuePair<string, string>>> GetWorkerToolsLatestImages(
        GetWorkerToolsLatestImagesRequest request, CancellationToken cancellationToken)
    {
        var response =
            await mediator.Request<GetWorkerToolsLatestImagesRequest, GetWorkerToolsLatestImagesResponse>(request,
                cancellationToken);
        // Only LatestImages is returned, so the body is a collection of key/value pairs, not the
        // response wrapper.
        return response.LatestImages;
    }
}
