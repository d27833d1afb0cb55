/*
 * Answers a GET for a project template's link at a git ref by forwarding the bound request to the
 * mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates;

[ExperimentalApi]
public class GetProjectTemplateLinkController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetProjectTemplateLinkController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/{gitRef}/projecttemplates/{slug}/link")]
    public async Task<GetProjectTemplateLinkResponse> GetProjectTemplateLink(GetProjectTemplateLinkRequest request, CancellationToken cancellationToken)
    {
        // Unlike sibling controllers that unwrap one property, this returns the mediator's
        // response object whole, so every field it carries reaches the caller.
        return await mediator.Request<GetProjectTemplateLinkRequest, GetProjectTemplateLinkResponse>(request, cancellationToken);
    }
}
