/*
 * Serves a GET for the versions of a process template by slug, with no git reference in the route,
 * returning the mediator's array directly.
 */
#nullable enable

using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using System.Threading;

namespace CalvaDor.Web.Controllers.ProcessTemplates;

public class GetProcessTemplateVersionsController : SystemScopedApiController
{
    private readonly IMediator mediator;

    public GetProcessTemplateVersionsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/processtemplates/{slug}/versions")]
    public async Task<ProcessTemplateVersionResource[]> GetProcessTemplateVersions(GetProcessTemplateVersionsRequest request, CancellationToken cancellationToken)
    {
        // The array is returned as it comes, not wrapped in a ResourceCollection like the project
        // group listings.
        var templateVersions = await mediator.Request<GetProcessTemplateVersionsRequest, ProcessTemplateVersionResource[]>(request, cancellationToken);
        return templateVersions;
    }
}
