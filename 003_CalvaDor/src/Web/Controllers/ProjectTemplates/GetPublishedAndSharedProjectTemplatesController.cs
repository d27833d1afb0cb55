/*
 * Lists published and shared project templates under the space-scoped base controller, forwarding
 * the bound request to the mediator and returning its response whole.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates;

[ExperimentalApi]
public class GetPublishedAndSharedProjectTemplatesController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetPublishedAndSharedProjectTemplatesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// This route has no platformhub or {gitRef} segment, unlike the system-scoped template routes
    /// in this folder.
    /// </summary>
    [HttpGet("projecttemplates")]
    public async Task<GetPublishedAndSharedProjectTemplatesResponse> GetPublishedAndSharedProjectTemplates(GetPublishedAndSharedProjectTemplatesRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetPublishedAndSharedProjectTemplatesRequest, GetPublishedAndSharedProjectTemplatesResponse>(request, cancellationToken);
    }
}
