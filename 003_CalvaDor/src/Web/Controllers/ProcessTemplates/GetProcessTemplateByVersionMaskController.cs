/*
 * Serves a GET for a process template selected by slug and version mask, returning the mediator's
 * response object as is.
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
/// Derives from SpaceScopedApiController rather than SystemScopedApiController, and its route
/// carries neither the platformhub prefix nor a git reference.
/// </summary>
public class GetProcessTemplateByVersionMaskController : SpaceScopedApiController
{
    private readonly IMediator mediator;

    public GetProcessTemplateByVersionMaskController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("processtemplates/{slug}/{versionMask}")]
    public async Task<GetProcessTemplateByVersionMaskResponse> GetProcessTemplateByVersionMask(GetProcessTemplateByVersionMaskRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetProcessTemplateByVersionMaskRequest, GetProcessTemplateByVersionMaskResponse>(request, cancellationToken);
    }
}
