/*
 * Lists the process templates held in the platform hub at the git reference named in the route.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.PlatformHub;

public class GetProcessTemplatesController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetProcessTemplatesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/{gitRef}/processtemplates")]
    public async Task<GetProcessTemplatesResponse> GetProcessTemplates(GetProcessTemplatesRequest request, CancellationToken cancellationToken)
    {
        // The gitRef route segment selects the reference. The mediator's response is returned
        // without change.
        return await mediator.Request(request, cancellationToken);
    }
}
