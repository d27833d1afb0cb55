/*
 * Serves a GET for a published process template version matched by slug and version mask, at
 * system scope under the platformhub prefix.
 */
#nullable enable
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Web.Extensions;
using System.Threading;

namespace CalvaDor.Web.Controllers.ProcessTemplates;

/// <summary>
/// Counterpart of the space-scoped GetProcessTemplateByVersionMaskController: same slug and mask
/// segments, but a platformhub prefix and different request and response types.
/// </summary>
public class GetPublishedProcessTemplateByVersionMaskController : SystemScopedApiController
{
    private readonly IMediator mediator;

    public GetPublishedProcessTemplateByVersionMaskController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/processtemplates/{slug}/{versionMask}")]
    public async Task<GetPublishedProcessTemplateByVersionMaskResponse> GetPublishedProcessTemplateByVersionMask(GetPublishedProcessTemplateByVersionMaskRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetPublishedProcessTemplateByVersionMaskRequest, GetPublishedProcessTemplateByVersionMaskResponse>(request, cancellationToken);
    }
}
