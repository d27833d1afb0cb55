/*
 * Lists project templates at a git ref by sending the bound request through the mediator and
 * returning its whole response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates;

[ExperimentalApi]
public class GetProjectTemplatesController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetProjectTemplatesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/{gitRef}/projecttemplates")]
    public async Task<GetProjectTemplatesResponse> GetProjectTemplates(GetProjectTemplatesRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetProjectTemplatesRequest, GetProjectTemplatesResponse>(request, cancellationToken);
        // The response is returned as is, with no single field pulled out as the single-item
        // controllers do.
        return response;
    }
}
