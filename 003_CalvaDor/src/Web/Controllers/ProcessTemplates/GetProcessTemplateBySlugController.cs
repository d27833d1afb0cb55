/*
 * Serves a GET for one process template by slug at a git reference, forwarding the bound request
 * to the mediator and returning its resource unchanged.
 */
#nullable enable
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Extensions;
using System.Threading;

namespace CalvaDor.Web.Controllers.ProcessTemplates;

public class GetProcessTemplateBySlugController : SystemScopedApiController
{
    private readonly IMediator mediator;

    public GetProcessTemplateBySlugController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/{gitRef}/processtemplates/{slug}")]
    public async Task<ProcessTemplateResource> GetProcessTemplateBySlug(GetProcessTemplateBySlugRequest request, CancellationToken cancellationToken)
    {
        // Read endpoints in these controllers call Request, while create, modify and delete call
        // Do.
        return await mediator.Request<GetProcessTemplateBySlugRequest, ProcessTemplateResource>(request, cancellationToken);
    }
}
